/*
 * Tests the DorveLio plug-in as the host loads it. Each test builds a document, often the demo
 * model, and runs a command or clicks a panel control through RhinoHost or the Host helper. It
 * then checks the returned Result and the captured text. Host.Run takes an optional studio
 * version, which chooses between a connection that works and one that fails. The stored settings
 * and the settings panel are shared by all tests, so a test that depends on them sets them itself
 * first and puts useOpenPBRonExport back to true at its end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using EltaLor;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace DorveLio.Tests
{
  /// <summary>One test a job, run through the plug-in as the host loads it.</summary>
  public class JobTests
  {
    static readonly Guid PanelId = typeof(DorveLioSettingsPanel).GUID;

    /// <summary>
    /// ObjectTable is a List, so this is List.Find: it gives the first object with that name, or
    /// null, which makes .Id throw.
    /// </summary>
    static Guid IdOf(RhinoDoc doc, string name) => doc.Objects.Find(o => o.Name == name).Id;

    [Fact]
    public void PlugInLoad_ReadsSettings_RegistersPanel_ClearsStaleToolbarOncePerVersion()
    {
      var settings = Host.PlugIn.Settings;
      // Stale state for the first load: an empty toolbar file, a stored version that is not the
      // plug-in's, OpenPBR export off and the panel closed.
      string rui = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\McNeel\Rhinoceros\8.0\UI\Plug-ins\DorveLio.rui";
      File.WriteAllText(rui, "");
      settings.SetString("PlugInVersion", "0.9");
      settings.SetBool("useOpenPBRonExport", false);
      Panels.ClosePanel(PanelId);

      string output = Host.Capture(() => RhinoHost.LoadPlugIn(Host.PlugInPath));

      Assert.DoesNotContain("Unable to load", output);
      Assert.False(DorveLioPlugin.Instance.useOpenPBRonExport);
      // A load that finds a different stored version deletes the toolbar file and stores the
      // current version. It also reads the stored OpenPBR setting into the plug-in.
      Assert.False(File.Exists(rui));
      Assert.Equal(DorveLioPlugin.Instance.Version, settings.GetString("PlugInVersion", null));
      Panels.OpenPanel(PanelId);
      Assert.True(Panels.IsPanelVisible(PanelId));

      File.WriteAllText(rui, "");
      RhinoHost.LoadPlugIn(Host.PlugInPath);
      // The second load finds its own version already stored, so the toolbar file stays.
      Assert.True(File.Exists(rui));
      File.Delete(rui);
      settings.SetBool("useOpenPBRonExport", true);
    }

    [Fact]
    public void Render_SendsCamerasAndWholeSceneLive_FailedConnectReturnsFailure()
    {
      var (result, output) = Host.Run("DorveLioRender", DemoModel.Create());

      Assert.Equal(Result.Success, result);
      // The stream must open with connect under an empty name, then the millimetre model's meter
      // scale, then Perspective as the active camera, each on its own line.
      Assert.Matches(new Regex("^connect \"\" 8 99 0 .*\nsetMeterScale 1000\nsetActiveCam \"Perspective\"$", RegexOptions.Multiline), output);
      Assert.Contains("beginCamera \"Perspective\"", output);
      Assert.Contains("beginCamera \"Entrance\"", output);
      foreach (var name in new[] { "Floor", "Wall", "Column", "Lamp", "Chair" })
        Assert.Contains($"beginTriangleObject \"{name}\"", output);
      Assert.Contains("setBaseColor", output);
      Assert.EndsWith("disconnect\n", output);

      (result, output) = Host.Run("DorveLioRender", DemoModel.Create(), studioVersion: "7.0");
      Assert.Equal(Result.Failure, result);
      Assert.DoesNotContain("beginGroup", output);
    }

    [Fact]
    public void Update_SendsOnlyWhatChanged_FailedConnectShowsMessage()
    {
      var doc = DemoModel.Create();
      // A first render to version 14.1 leaves the scene in the studio, so the update below sends
      // only per-object flags and no triangles.
      Host.Run("DorveLioRender", doc, studioVersion: "14.1");

      var (result, output) = Host.Run("DorveLioUpdate", doc);
      Assert.Equal(Result.Success, result);
      Assert.Contains("connect \"Demo\" 12 99 1", output);
      Assert.Matches("beginGroup \"Floor\\([^)]*\\)\"\nsetFlags \\d+\nendGroup", output);
      Assert.DoesNotContain("beginTriangleObject", output);

      Host.Export(doc);
      var floor = new Mesh();
      floor.Vertices.AddRange(new[] { new Point3f(0, 0, 0), new Point3f(2000, 0, 0), new Point3f(0, 2000, 0) });
      floor.Faces.Add(new MeshFace(0, 1, 2));
      // Replace makes a new object with a new runtime serial number, so the next update resends
      // Floor's triangles: 3 vertices times 3 coordinates gives 9 values. The untouched Wall and
      // Column are not sent.
      doc.Objects.Replace(IdOf(doc, "Floor"), floor);
      output = Host.Run("DorveLioUpdate", doc, studioVersion: "14.1").Output;
      Assert.Contains("beginTriangleObject \"Floor\"\naddVertices 9 [0 0 0 2000 0 0 0 2000 0]", output);
      Assert.DoesNotContain("setUseOpenPBR 1", output);
      Assert.DoesNotContain("beginTriangleObject \"Wall\"", output);
      Assert.DoesNotContain("beginTriangleObject \"Column\"", output);

      (result, output) = Host.Run("DorveLioUpdate", doc, studioVersion: "11.9");
      Assert.Equal(Result.Failure, result);
      Assert.Contains("A connection error occurred. Please check your DorveLio Studio installation.", output);
    }

    [Fact]
    public void Update_FromTheStart_SendsWholeSceneWhenStudioHoldsNone()
    {
      string dir = Directory.CreateTempSubdirectory().FullName;
      // The example runs as its own process in an empty temporary folder, where its exports land.
      // Each export takes the following line as its file name. Closing standard input ends the
      // program's read loop after the nine lines.
      var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DorveLioExample.dll"))
      { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
      using var example = Process.Start(start);
      example.StandardInput.Write("DorveLioExport\nscene\nDorveLioUpdate\nNoSuchCommand\n" +
                                  "DorveLioSettings\nUse OpenPBR Materials\nDorveLioExport\nplain\nOpen Manual\n");
      example.StandardInput.Close();
      string output = example.StandardOutput.ReadToEnd();
      example.WaitForExit();

      Assert.DoesNotContain("Unable to load", output);
      Assert.True(File.Exists(Path.Combine(dir, "scene.bip")));
      // Only the text after the update's connect is searched, so Floor must come from the update
      // itself, which sends the whole scene when nothing was rendered before.
      Assert.Contains("beginTriangleObject \"Floor\"", output.Substring(output.IndexOf("connect \"Demo\"")));
      Assert.Contains("DorveLioUpdate: Success", output);
      Assert.Contains("Unknown command: NoSuchCommand", output);
      Assert.Contains("Use OpenPBR Materials: unchecked", output);
      Assert.DoesNotContain("setUseOpenPBR 1", File.ReadAllText(Path.Combine(dir, "plain.bip")));
      Assert.Contains("open: https://www.vendor.example/rhino/", output);
      Directory.Delete(dir, true);
    }

    [Fact]
    public void Export_WritesDocumentLayerObjectAndMaterialInOrder_CancelReturnsFailure()
    {
      var doc = new RhinoDoc { Name = "Model.3dm" };
      int layer = doc.Layers.Add(new Layer { Name = "Layer 01", Color = Color.Blue });
      var mesh = new Mesh();
      mesh.Vertices.AddRange(new[] { new Point3f(0, 0, 0), new Point3f(1, 0, 0), new Point3f(0, 1, 0) });
      mesh.Faces.Add(new MeshFace(0, 1, 2));
      doc.Objects.Add(mesh, new ObjectAttributes { Name = "Box", LayerIndex = layer });

      string scene = Host.Export(doc);

      Assert.StartsWith("setMeterScale 1000\nsetUseOpenPBR ", scene);
      // Groups nest as document, layer, then object. The mesh's material is named from its layer:
      // Layer 01 plus Color.Blue's red, green and blue, 0:0:255.
      Assert.Matches(new Regex("beginGroup \"Model\"\n.*beginGroup \"Layer 01\"\n.*beginGroup \"Box\\(.*addVertices 9 \\[0 0 0 1 0 0 0 1 0\\]\naddIndices 3 \\[0 1 2\\]\n.*setMaterialName \"Layer 01:0:0:255\"", RegexOptions.Singleline), scene);
      // An empty file name cancels the export, which gives Failure.
      Assert.Equal(Result.Failure, Host.Run("DorveLioExport", doc, "").Result);
    }

    [Fact]
    public void Settings_OpensPanel_SecondTimeSaysAlreadyOpen()
    {
      Panels.ClosePanel(PanelId);
      Assert.Equal(Result.Success, Host.Run("DorveLioSettings", new RhinoDoc()).Result);
      Assert.True(Panels.IsPanelVisible(PanelId));

      var (result, output) = Host.Run("DorveLioSettings", new RhinoDoc());
      Assert.Equal(Result.Nothing, result);
      Assert.Contains("DorveLio Settings panel is already open.", output);
    }

    [Fact]
    public void SettingsPanel_BoxMirrorsStoredSetting_ChangeIsStoredAndFollowedByExport()
    {
      var settings = RhinoHost.LoadPlugIn(Host.PlugInPath).Settings;
      settings.SetBool("useOpenPBRonExport", false);
      Panels.ClosePanel(PanelId);
      Host.Run("DorveLioSettings", new RhinoDoc());

      // Click returns the control it clicked. With the setting stored off, this first click checks
      // the box and stores true, and the second click below turns both off.
      var box = (Eto.Forms.CheckBox)RhinoHost.Click("Use OpenPBR Materials");
      Assert.True(box.Checked);
      Assert.True(settings.GetBool("useOpenPBRonExport", false));
      RhinoHost.Click("Use OpenPBR Materials");

      Assert.False(settings.GetBool("useOpenPBRonExport", true));
      Host.Run("DorveLioRender", DemoModel.Create());
      string scene = Host.Export(DemoModel.Create());
      Assert.DoesNotContain("setUseOpenPBR 1", scene);
      // With OpenPBR off, Gold is exported with a diffuse colour instead.
      Assert.Contains("setMaterialName \"Gold\"\nsetDiffuse", scene);
      settings.SetBool("useOpenPBRonExport", true);
    }

    [Fact]
    public void OpenManual_ReachesUrlOpener()
    {
      Panels.ClosePanel(PanelId);
      Host.Run("DorveLioSettings", new RhinoDoc());

      string output = Host.Capture(() => RhinoHost.Click("Open Manual"), "open: ");

      Assert.Contains("open: https://www.vendor.example/rhino/", output);
    }

    [Fact]
    public void Help_ReachesUrlOpener()
    {
      // Read only for its effect, so that the plug-in is loaded before the command runs.
      _ = Host.PlugIn;
      Result? result = null;
      string output = Host.Capture(() => result = RhinoHost.RunCommand("DorveLioHelp"), "open: ");

      Assert.Equal(Result.Success, result);
      Assert.Contains("open: https://www.renderer.example/rhino/", output);
    }
  }
}
