// Stand-in for Rhino's user interface (Rhino.UI): panels, the save dialog and messages, on the console.
using System;
using System.Collections.Generic;
using Rhino.PlugIns;

namespace Rhino.UI
{
  public enum ShowPanelReason { Show }

  public interface IPanel
  {
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
  }

  public static class Panels
  {
    static readonly Dictionary<Guid, Type> registered = new Dictionary<Guid, Type>();
    static readonly Dictionary<Guid, object> open = new Dictionary<Guid, object>();

    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon)
    {
      registered[panelType.GUID] = panelType;
    }

    public static bool IsPanelVisible(Guid panelId) => open.ContainsKey(panelId);

    /// <summary>Creates the registered panel the first time, keeps it open and tells it it is shown.</summary>
    public static void OpenPanel(Guid panelId)
    {
      if (open.ContainsKey(panelId) || !registered.TryGetValue(panelId, out var type))
        return;
      HeadlessPlatform.EnsureInitialized();
      var panel = Activator.CreateInstance(type);
      open[panelId] = panel;
      (panel as IPanel)?.PanelShown(0, ShowPanelReason.Show);
    }

    internal static IEnumerable<object> Open => open.Values;

    public static void ClosePanel(Guid panelId)
    {
      if (open.Remove(panelId, out var panel))
        (panel as IPanel)?.PanelClosing(0, false);
    }
  }

  public class SaveFileDialog
  {
    public string Filter { get; set; }
    public string InitialDirectory { get; set; }
    public string FileName { get; set; }
    public string Title { get; set; }

    /// <summary>Shows the title and default name, then reads the file name from standard input; an
    /// empty answer or the end of input cancels.</summary>
    public bool ShowSaveDialog()
    {
      Console.WriteLine("{0} [{1}]:", Title, FileName);
      string answer = Console.ReadLine();
      if (string.IsNullOrEmpty(answer))
        return false;
      FileName = answer;
      return true;
    }
  }

  public static class Dialogs
  {
    public static void ShowMessage(string message, string title) => Console.WriteLine("{0}: {1}", title, message);
  }
}
