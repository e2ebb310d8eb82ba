// Stand-in for Rhino (RhinoCommon): the application, the document and the host's part,
// which loads a plug-in, runs its commands by name and clicks the controls of open panels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
  public enum UnitSystem { Millimeters, Meters }

  public static class RhinoMath
  {
    static double MetersPerUnit(UnitSystem units) => units == UnitSystem.Millimeters ? 0.001 : 1.0;

    /// <summary>The factor that turns a length in <paramref name="from"/> into one in <paramref name="to"/>.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);
  }

  public static class RhinoApp
  {
    public static int ExeVersion => 8;
    public static void Write(string message) => Console.Write(message);
    public static void WriteLine() => Console.WriteLine();
    public static void WriteLine(string message) => Console.WriteLine(message);
  }

  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; set; }
    public string Name { get; set; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public LayerTable Layers { get; }
    public ObjectTable Objects { get; }
    public MaterialTable Materials { get; } = new MaterialTable();
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public ViewTable Views { get; } = new ViewTable();
    public NamedViewTable NamedViews { get; } = new NamedViewTable();
    public BitmapTable Bitmaps { get; } = new BitmapTable();

    public RhinoDoc()
    {
      Layers = new LayerTable(this);
      Objects = new ObjectTable(this);
      InstanceDefinitions = new InstanceDefinitionTable(this);
    }
  }

  /// <summary>Plug-in settings, kept for the life of the host process.</summary>
  public class PersistentSettings
  {
    static readonly Dictionary<string, PersistentSettings> byPlugIn = new Dictionary<string, PersistentSettings>();
    readonly Dictionary<string, object> values = new Dictionary<string, object>();

    internal static PersistentSettings For(string plugInName)
    {
      if (!byPlugIn.TryGetValue(plugInName, out var settings))
        byPlugIn[plugInName] = settings = new PersistentSettings();
      return settings;
    }

    public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) ? (string)v : defaultValue;
    public bool GetBool(string key, bool defaultValue) => values.TryGetValue(key, out var v) ? (bool)v : defaultValue;
    public void SetString(string key, string value) => values[key] = value;
    public void SetBool(string key, bool value) => values[key] = value;
  }

  /// <summary>The host's part: loads a plug-in as Rhino does, runs its commands by name and clicks
  /// the controls of open panels.</summary>
  public static class RhinoHost
  {
    static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();
    static readonly HashSet<PlugIn> loaded = new HashSet<PlugIn>();

    /// <summary>Creates the assembly's PlugIn class, collects its commands and, for a plug-in that
    /// loads at start-up, calls OnLoad at once; any other is loaded before its first command.</summary>
    public static PlugIn LoadPlugIn(string assemblyPath)
    {
      var assembly = Assembly.LoadFrom(assemblyPath);
      var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
      var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))));
      foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
      {
        var command = (Command)Activator.CreateInstance(type);
        command.PlugIn = plugIn;
        commands[command.EnglishName] = command;
      }
      if (plugIn.LoadTime == PlugInLoadTime.AtStartup)
        Load(plugIn);
      return plugIn;
    }

    static void Load(PlugIn plugIn)
    {
      string errorMessage = "";
      if (loaded.Add(plugIn) && plugIn.CallOnLoad(ref errorMessage) != LoadReturnCode.Success)
        RhinoApp.WriteLine("Unable to load plug-in: " + errorMessage);
    }

    /// <summary>Runs a command by its English name on the active document; null when no command
    /// has that name.</summary>
    public static Result? RunCommand(string englishName)
    {
      if (!commands.TryGetValue(englishName, out var command))
        return null;
      Load(command.PlugIn);
      return command.Run(RhinoDoc.ActiveDoc);
    }

    /// <summary>Clicks the check box or button of an open panel that has the given text, as the
    /// user would: a check box flips, a button is pressed. Returns that control; null when no
    /// open panel has one.</summary>
    public static Eto.Forms.TextControl Click(string text)
    {
      var control = Panels.Open.OfType<Eto.Forms.Container>().SelectMany(panel => panel.Children)
        .OfType<Eto.Forms.TextControl>().FirstOrDefault(c => (c is Eto.Forms.CheckBox || c is Eto.Forms.Button) && c.Text == text);
      if (control is Eto.Forms.CheckBox box)
        box.Checked = box.Checked != true;
      (control as Eto.Forms.Button)?.PerformClick();
      return control;
    }
  }
}

namespace Rhino.Commands
{
  public enum Result { Success, Nothing, Failure }
  public enum RunMode { Interactive }

  public abstract class Command
  {
    internal PlugIn PlugIn;
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success }
  public enum PlugInLoadTime { AtStartup, WhenNeeded }

  public abstract class PlugIn
  {
    public Assembly Assembly => GetType().Assembly;
    public string Version => Assembly.GetName().Version.ToString();
    public PersistentSettings Settings => PersistentSettings.For(Assembly.GetName().Name);
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
  }
}
