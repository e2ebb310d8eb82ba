/*
 * Exports the active Rhino document to a .bip file chosen in a save dialog. RunCommand builds a
 * default name from the document, clears the plugin's layer cache, and after the user confirms
 * sends the meter scale and OpenPBR setting to the native side, opens the file, streams the
 * document through DorveLioExport.outputDocument and closes the file; cancelling returns Failure.
 * ShowSaveDialogHelper picks the dialog method by Rhino version through reflection.
 */
namespace DorveLio
{
  using EltaLor;
  using Rhino;
  using Rhino.Commands;
  using Rhino.PlugIns;
  using Rhino.UI;

  public class DorveLioExportCommand : Command
  {
    string Str { get; set; }

    public static bool ShowSaveDialogHelper(SaveFileDialog dlg)
    {
      var t = dlg.GetType();
      System.Reflection.MethodInfo info = null;
      // Before Rhino 6 the dialog is shown through ShowDialog, from 6 on through ShowSaveDialog;
      // both are invoked with no arguments and their result is unboxed to bool.
      if (RhinoApp.ExeVersion < 6)
      {
        info = t.GetMethod("ShowDialog");
      }
      else
      {
        info = t.GetMethod("ShowSaveDialog");
      }
      var result = (bool)info.Invoke(dlg, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, null, null);

      return result;
    }

    public override string EnglishName
    {
      get { return "DorveLioExport"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string fileName = "Untitled.3dm";
      if (! string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
      {
        fileName = RhinoDoc.ActiveDoc.Name;
      }

      // Strips the extension, e.g. "House.3dm" becomes "House" and later "House.bip".
      if (fileName.EndsWith("3dm"))
      {
        fileName = fileName.Remove(fileName.Length - 4);
      }

      DorveLioPlugin.Instance.LayerDatas.Clear();

      var export = new SaveFileDialog()
      {
        Filter = "DorveLio Studio (.bip)|*.bip||",
        InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
        FileName = fileName + ".bip",
        Title = "Export to .bip",
      };
      string file = "";
      if (export.ShowSaveDialog())
      {
        // Some export extensions will forget to put the extension. At least make sure we have one.
        file = export.FileName;
        if (!file.EndsWith(".bip"))
        {
          file = file.Insert(file.Length, ".bip");
        }

        // Model units per meter, e.g. 1000 for a millimeter model, narrowed to float for the
        // native call.
        double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        UnsafeNativeMethods.setMeterScale(((float)scale));

        DorveLioPlugin.Instance.exportingScene = true;
        DorveLioPlugin.Instance.useOpenPBR = false;
        UnsafeNativeMethods.setUseOpenPBR(DorveLioPlugin.Instance.useOpenPBRonExport);
        UnsafeNativeMethods.openFile(System.Text.Encoding.UTF8.GetBytes(file));

        DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);

        UnsafeNativeMethods.closeFile();
        return Result.Success;
      }
      else
      {
        return Result.Failure;
      }
    }
  }
}
