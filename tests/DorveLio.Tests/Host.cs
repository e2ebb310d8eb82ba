using System;
using System.IO;
using System.Runtime.InteropServices;
using EltaLor;
using Rhino;
using Rhino.Commands;
using Xunit;

// The plug-in and the native side are single instances: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorveLio.Tests
{
  /// <summary>Loads the plug-in as the host does, runs its commands and captures what reaches
  /// standard output, the renderer stand-in's lines included.</summary>
  static class Host
  {
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);
    [DllImport("libc")] static extern int close(int fd);

    public static readonly string PlugInPath = Path.Combine(AppContext.BaseDirectory, "DorveLio.dll");
    static DorveLioPlugin plugIn;

    public static DorveLioPlugin PlugIn => plugIn ??= (DorveLioPlugin)RhinoHost.LoadPlugIn(PlugInPath);

    /// <summary>Runs a command on the document with the given standard input and studio version.</summary>
    public static (Result? Result, string Output) Run(string command, RhinoDoc doc, string input = "", string studioVersion = "14.2")
    {
      _ = PlugIn;
      RhinoDoc.ActiveDoc = doc;
      setenv("DORVELIO_STUDIO_VERSION", studioVersion, 1);
      Console.SetIn(new StringReader(input));
      Result? result = null;
      string output = Capture(() => result = RhinoHost.RunCommand(command));
      return (result, output);
    }

    /// <summary>Runs the export command and returns the scene file it wrote.</summary>
    public static string Export(RhinoDoc doc)
    {
      string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Assert.Equal(Result.Success, Run("DorveLioExport", doc, file).Result);
      string scene = File.ReadAllText(file + ".bip");
      File.Delete(file + ".bip");
      return scene;
    }

    /// <summary>Captures standard output while the action runs and, when waitFor is given, until
    /// that text has arrived from a child process (ten seconds at most).</summary>
    public static string Capture(Action action, string waitFor = null)
    {
      string file = Path.GetTempFileName();
      var previous = Console.Out;
      int saved = dup(1);
      using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
      {
        dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 1);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        try
        {
          action();
          for (int i = 0; waitFor != null && i < 100 && !ReadShared(file).Contains(waitFor); i++)
            System.Threading.Thread.Sleep(100);
        }
        finally { dup2(saved, 1); close(saved); Console.SetOut(previous); }
      }
      string text = File.ReadAllText(file);
      File.Delete(file);
      return text;
    }

    static string ReadShared(string file)
    {
      using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
      return reader.ReadToEnd();
    }
  }
}
