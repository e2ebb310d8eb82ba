using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using EltaLor;
using Rhino.PlugIns;

namespace DorveLio
{
  public class DorveLioUpdateCommand : Command
  {
    string Str { get; set; }

    public override string EnglishName { get { return "DorveLioUpdate"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

      string fileName = "Untitled.3dm";
      if (! string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
      {
        fileName = RhinoDoc.ActiveDoc.Name;
      }

      // The file name, without its extension, is passed to connect so the renderer can load the
      // model that was sent earlier under that name.
      if (fileName.EndsWith("3dm"))
      {
        fileName = fileName.Remove(fileName.Length - 4);
      }

      // Scale
      double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
      UnsafeNativeMethods.setMeterScale(((float)scale));

      // Active view
      string camName = "";
      if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
      {
        camName = doc.Views.ActiveView.ActiveViewport.Name;
      }
      else
      {
        // VR: if perspective isn't active world viewport, search the other views for one:
        foreach (var view in doc.Views)
        {
          if (view.ActiveViewport.IsPerspectiveProjection)
          {
            camName = view.ActiveViewport.Name;
          }
        }
      }

      UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(camName));

      // Ask DorveLio to load the previous model if there is one
      const bool makeIdempotent = true;
      string version = RhinoApp.ExeVersion.ToString();
      if (!UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(fileName),
                                       12,
                                       99,
                                       makeIdempotent,
                                       System.Text.Encoding.UTF8.GetBytes(version)))
      {
        Dialogs.ShowMessage("A connection error occurred. Please check your DorveLio Studio installation.", "DorveLio Studio plugin");
        return Result.Failure;
      }

      // The version is read after connect, as the render command does.
      UnsafeNativeMethods.getKSSVersion(ref DorveLioPlugin.Instance.KSSMajorVersion, ref DorveLioPlugin.Instance.KSSMinorVersion);
      DorveLioPlugin.Instance.useOpenPBR =
        DorveLioPlugin.Instance.KSSMajorVersion > 14 ||
        (DorveLioPlugin.Instance.KSSMajorVersion == 14 &&
         DorveLioPlugin.Instance.KSSMinorVersion > 1);

      // Check that a model is loaded in DorveLio
      if (! UnsafeNativeMethods.hadModel())
        // If not, resend the whole scene
        {
        DorveLioPlugin.Instance.LayerDatas.Clear();
      }
      DorveLioPlugin.Instance.exportingScene = false;

      // Only update changed geometry
      DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);

      // Disconnects after the output so each command opens and closes its own session.
      UnsafeNativeMethods.disconnect();

      return Result.Success;
    }
  }
}
