/*
 * Sends the active document to a running DorveLio viewer over a direct connection. It passes the
 * meter scale and a perspective camera name, connects, reads the viewer's version to choose
 * OpenPBR, clears the layer cache when the viewer holds no model so the whole scene goes out, then
 * outputs the document and disconnects.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.PlugIns;
using EltaLor;

namespace DorveLio
{
  public class DorveLioRenderCommand : Command
  {
    string Str { get; set; }

    public override string EnglishName { get { return "DorveLioRender"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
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
        // VR: if perspective isn't active world viewport, search the other views for one:
      {
        // Keeps the last perspective viewport found, or an empty name when no view is perspective.
        foreach (var view in doc.Views)
        {
          if (view.ActiveViewport.IsPerspectiveProjection)
            camName = view.ActiveViewport.Name;
        }
      }

      UnsafeNativeMethods.setActiveCam(System.Text.Encoding.UTF8.GetBytes(camName));

      // Send model in direct mode
      string version = RhinoApp.ExeVersion.ToString();
      const bool makeIdempotent = false;
      if (!UnsafeNativeMethods.connect(System.Text.Encoding.UTF8.GetBytes(""),
                                       8,
                                       99,
                                       makeIdempotent,
                                       System.Text.Encoding.UTF8.GetBytes(version)))
      {
        return Result.Failure;
      }
      UnsafeNativeMethods.getKSSVersion(ref DorveLioPlugin.Instance.KSSMajorVersion, ref DorveLioPlugin.Instance.KSSMinorVersion);

      // OpenPBR is used from version 14.2 on: 14.1 gives false, 14.2 and 15.0 give true.
      DorveLioPlugin.Instance.useOpenPBR =
        DorveLioPlugin.Instance.KSSMajorVersion > 14 ||
        (DorveLioPlugin.Instance.KSSMajorVersion == 14 &&
         DorveLioPlugin.Instance.KSSMinorVersion > 1);

      if (! UnsafeNativeMethods.hadModel())
      {
        DorveLioPlugin.Instance.LayerDatas.Clear();
      }
      // Marks this as a live send rather than a file export, which sets it to true.
      DorveLioPlugin.Instance.exportingScene = false;

      DorveLioExport.outputDocument(RhinoDoc.ActiveDoc);

      UnsafeNativeMethods.disconnect();

      return Result.Success;
    }
  }
}
