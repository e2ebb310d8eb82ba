using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;

using System.Runtime.InteropServices;
using System.Diagnostics;


namespace DorveLio
{
  public class DorveLioHelpCommand : Command
  {
    private string Str {get;set;}

    public override string EnglishName
    {
      get { return "DorveLioHelp"; }
    }


    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string URL = "https://www.renderer.example/rhino/";

      // Define ProcessStartInfo with cross-platform handling
      ProcessStartInfo psInfo = new ProcessStartInfo
      {
        FileName = URL,
        UseShellExecute = true
      };
      
      // Apply platform-specific handling
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        psInfo.UseShellExecute = true; // Required for opening URLs on Windows
      } 
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        // On Unix-like systems the URL is handed as an argument to a fixed executable, which is
        // started directly without the shell.
        psInfo.FileName = "/usr/bin/open"; // Use shell command on Unix-based systems
        psInfo.Arguments = URL;
        psInfo.UseShellExecute = false;
      }

      // An exception from the process launch is not caught here, and the returned process is
      // ignored.
      Process.Start(psInfo); // Open URL in the default browser

      // Success is reported once the launch call returns, without checking that a browser opened.
      return Result.Success; 
    }
  }
}
