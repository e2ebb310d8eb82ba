/*
 * Tests the scene text that the exporter writes for a document. Each test builds a document, or
 * takes DemoModel.Create() and changes it, runs Host.Export or Host.Run, and then matches exact
 * command strings in the output. The helpers build the smallest mesh and pull single values out of
 * that text with regular expressions. The change-detection test alone works on LayerData and
 * ObjectData directly, with no export.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EltaLor;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace DorveLio.Tests
{
  /// <summary>The rules the jobs rest on: change detection, materials, geometry, instances,
  /// visibility, cameras and names.</summary>
  public class RuleTests
  {
    /// <summary>
    /// One face on three vertices, so every object built from it holds exactly one triangle.
    /// </summary>
    static Mesh Triangle()
    {
      var mesh = new Mesh();
      mesh.Vertices.AddRange(new[] { new Point3f(0, 0, 0), new Point3f(1, 0, 0), new Point3f(0, 1, 0) });
      mesh.Faces.Add(new MeshFace(0, 1, 2));
      return mesh;
    }

    /// <summary>
    /// The lazy match stops at the first setMaterialName after the named object begins, so each
    /// object gets its own material. When nothing matches, Groups[1].Value is an empty string.
    /// </summary>
    static string MaterialOf(string scene, string objectName) =>
      Regex.Match(scene, $"beginTriangleObject \"{objectName}\"[\\s\\S]*?setMaterialName \"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Regex.Escape makes the part match as literal text, and the matches are counted without
    /// overlap.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void ChangeDetection_CommitsPendingState_AndReportsOnlyRealChanges()
    {
      var id = Guid.NewGuid();
      var layer = new LayerData { newName = "Walls" };
      var pending = new ObjectData { name = "Box", serialNumber = 1, material = new Material { Name = "Red", DiffuseColor = Color.Red } };
      layer.newObjectDatas[id] = pending;

      // update() must copy newName into name and move the pending entries into objectDatas,
      // leaving newObjectDatas empty.
      layer.update();

      Assert.Equal("Walls", layer.name);
      Assert.Empty(layer.newObjectDatas);
      var stored = layer.objectDatas[id];
      // The stored entry is a separate copy, so later edits to pending cannot change it.
      Assert.NotSame(pending, stored);
      // A copy with equal fields counts as unchanged, while a new serial number, a visibility
      // change or an added texture each count as a change.
      Assert.False(stored.isUpdated(new ObjectData(pending)));
      Assert.True(stored.isUpdated(new ObjectData(pending) { serialNumber = 2 }));
      Assert.True(stored.isUpdated(new ObjectData(pending) { visible = false }));
      var textured = new ObjectData(pending);
      textured.material.SetTexture(new Texture { FileName = "wood.png" }, TextureType.Bitmap);
      Assert.True(stored.isUpdated(textured));
    }

    [Fact]
    public void GetMaterial_PrefersObjectMaterial_ThenRenderMaterial_LayerRenderMaterial_ObjectColour_LayerColour()
    {
      var doc = new RhinoDoc { Name = "Materials.3dm" };
      int withRender = doc.Layers.Add(new Layer { Name = "A", RenderMaterial = RenderMaterial.CreateBasicMaterial(new Material { Name = "LayerRender" }) });
      int plain = doc.Layers.Add(new Layer { Name = "B", Color = Color.FromArgb(1, 2, 3) });
      int objectMaterial = doc.Materials.Add(new Material { Name = "ObjectMaterial" });
      var red = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(255, 0, 0) };
      var render = RenderMaterial.CreateBasicMaterial(new Material { Name = "ObjectRender" });
      // M1 to M3 also take ColorFromObject, but with the default ObjectColor, so only an earlier
      // rule may name their material.
      doc.Objects.Add(Triangle(), new ObjectAttributes { Name = "M1", LayerIndex = withRender, MaterialIndex = objectMaterial, ColorSource = red.ColorSource });
      doc.Objects.Add(Triangle(), new ObjectAttributes { Name = "M2", LayerIndex = withRender, ColorSource = red.ColorSource });
      doc.Objects.Add(Triangle(), new ObjectAttributes { Name = "M3", LayerIndex = withRender, ColorSource = red.ColorSource });
      doc.Objects.Add(Triangle(), new ObjectAttributes { Name = "M4", LayerIndex = plain, ColorSource = red.ColorSource, ObjectColor = red.ObjectColor });
      doc.Objects.Add(Triangle(), new ObjectAttributes { Name = "M5", LayerIndex = plain });
      doc.Objects[0].RenderMaterial = render;
      // Objects[0] gets a render material as well as its material index, and the expected name
      // "ObjectMaterial" shows that the index wins.
      doc.Objects[1].RenderMaterial = render;

      string scene = Host.Export(doc);

      // M5 has no material, render material or object colour, so its name comes from its layer:
      // the layer name "B" and its colour 1, 2, 3 give "B:1:2:3".
      Assert.Equal(new[] { "ObjectMaterial", "ObjectRender", "LayerRender", "Color:255:0:0", "B:1:2:3" },
                   new[] { "M1", "M2", "M3", "M4", "M5" }.Select(n => MaterialOf(scene, n)));
    }

    [Fact]
    public void MaterialPath_OpenPbrFromStudio142_LegacyBelow_NonPbrRestartsAsLegacy()
    {
      // Studio version 14.1 must give only legacy materials, with no setUseOpenPBR 1.
      string legacy = Host.Run("DorveLioRender", DemoModel.Create(), studioVersion: "14.1").Output;
      Assert.DoesNotContain("setUseOpenPBR 1", legacy);
      Assert.Contains("setMaterialName \"Gold\"\nsetDiffuse 1 0.64 0.09\nsetSpecular 0.5\nsetRoughness 0.2\nsetMetallic 1", legacy);

      string openPbr = Host.Run("DorveLioRender", DemoModel.Create(), studioVersion: "14.2").Output;
      Assert.Contains("setMaterialName \"Gold\"\nsetEmissionColor 0 0 0\nsetEmissionLuminance 1000\nsetBaseColor 1 0.64 0.09", openPbr);
      // Under OpenPBR the non-PBR material "Color:200:40:40" is written once, then written again
      // after setUseOpenPBR 0 as a legacy material that starts with setDiffuse.
      Assert.Contains("setUseOpenPBR 1\nsetMaterial\nsetMaterialName \"Color:200:40:40\"\nsetEmissionColor 0 0 0\nsetEmissionLuminance 1000\n" +
                      "setUseOpenPBR 0\nsetMaterial\nsetMaterialName \"Color:200:40:40\"\nsetDiffuse", openPbr);
    }

    [Fact]
    public void LegacyMaterialType_FollowsRenderMaterialTypeName()
    {
      var doc = new RhinoDoc();
      doc.Views.Add(new RhinoViewport { Name = "Perspective" });
      doc.Layers.Add(new Layer { Name = "Types" });
      foreach (var typeName in new[] { "Plastic", "Metal", "Glass", "Emission", "Paint", "Gem", "Wood" })
      {
        var material = new Material { Name = typeName };
        material.ToPhysicallyBased();
        material.PhysicallyBased.Emission = new Color4f(0.5f, 0, 0, 1);
        var render = RenderMaterial.CreateBasicMaterial(material);
        render.TypeName = typeName;
        doc.Objects.Add(Triangle(), new ObjectAttributes { Name = typeName });
        // The render material is attached to the object just added, which is the last one in the
        // collection.
        doc.Objects[doc.Objects.Count - 1].RenderMaterial = render;
      }

      string output = Host.Run("DorveLioRender", doc, studioVersion: "14.1").Output;

      // The type numbers are read in the order the objects were added, so Wood, the last one, is
      // expected as 4, after Gem's 6.
      Assert.Equal(new[] { "0", "1", "2", "3", "5", "6", "4" }, Regex.Matches(output, "setMaterialType (\\d+)").Select(m => m.Groups[1].Value));
      // The expected diffuse 0.25 0 0 is half of the 0.5 red emission set above, followed by the
      // Emission type 3.
      Assert.Contains("setDiffuse 0.25 0 0\nsetMaterialType 3", output);
    }

    [Fact]
    public void Meshes_QuadsSplitAbcAcd_IndicesOffsetAcrossMeshes()
    {
      var doc = new RhinoDoc();
      doc.Layers.Add(new Layer { Name = "L" });
      var brep = Brep.CreateFromSurface(NurbsSurface.CreateFromCorners(new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0)));
      // The second face lies one unit higher, so the brep meshes into two separate quads.
      brep.Faces.AddRange(Brep.CreateFromSurface(NurbsSurface.CreateFromCorners(new Point3d(0, 0, 1), new Point3d(1, 0, 1), new Point3d(1, 1, 1), new Point3d(0, 1, 1))).Faces);
      doc.Objects.Add(brep, new ObjectAttributes { Name = "Slab" });

      string scene = Host.Export(doc);

      // The quad's corners a, b, c and d are 0, 1, 3 and 2, which split into the triangles 0 1 3
      // and 0 3 2. The second quad's indices are moved up by 4, the first quad's vertex count.
      Assert.Contains("addIndices 6 [0 1 3 0 3 2]", scene);
      Assert.Contains("addIndices 6 [4 5 7 4 7 6]", scene);
    }

    [Fact]
    public void Nurbs_KnotsPaddedAtBothEnds_InnerLoopsFlaggedZero()
    {
      string scene = Host.Export(DemoModel.Create());

      Assert.Contains("addSurfaceKnots 7 [0 0 0 1 2 2 2] 4 [0 0 400 400]", scene);
      // A trim loop with four curves is flagged inside 1, and a loop with one curve is flagged
      // inside 0. Each gets its own padded knot vector.
      Assert.Contains("addTrimCount 4\naddTrimInside 1\naddTrimOrder 2\naddTrimKnots 4 [0 0 1 1]", scene);
      Assert.Contains("addTrimCount 1\naddTrimInside 0\naddTrimOrder 2\naddTrimKnots 7 [0 0 1 2 3 4 4]", scene);
    }

    [Fact]
    public void BlockInstances_SecondInstanceOfSameGeometrySendsOnlyAnInstance()
    {
      var doc = DemoModel.Create();
      // Adds a second reference to block definition 0, moved 900 along x.
      doc.Objects.AddInstanceObject(0, Transform.Translation(new Vector3d(900, 0, 0)), new ObjectAttributes { LayerIndex = 1 });

      string scene = Host.Export(doc);

      Assert.Equal(1, Count(scene, "beginTriangleObject \"Chair\""));
      string id = Regex.Match(scene, "beginTriangleObject \"Chair\"[\\s\\S]*?endTriangleObject (\\d+)").Groups[1].Value;
      // The Chair mesh is written once, and both instances point to the id from its
      // endTriangleObject line.
      Assert.Equal(2, Count(scene, "beginInstanceObject \"Chair\"\nsetInstanceId " + id + "\n"));
      // The translation 900 0 0 sits in the last four of the sixteen values.
      Assert.Contains("transform 16 [1 0 0 0 0 1 0 0 0 0 1 0 900 0 0 1]", scene);
    }

    [Fact]
    public void Visibility_HiddenObjectsAndLayersAreSkipped()
    {
      var doc = DemoModel.Create();
      // Hiding layer 1 must drop every object on it. The Floor object is hidden through its own
      // attributes instead.
      doc.Layers[1].IsVisible = false;
      doc.Objects.Find(o => o.Name == "Floor").Attributes.Visible = false;

      string scene = Host.Export(doc);

      Assert.Contains("beginTriangleObject \"Wall\"", scene);
      foreach (var hidden in new[] { "\"Interior\"", "Floor", "Column", "Lamp", "Chair" })
        Assert.DoesNotContain(hidden, scene);
    }

    [Fact]
    public void Cameras_FieldOfViewFromLensAndAspect_ParallelWindow_NamedViewWithViewportNameSkipped()
    {
      var doc = DemoModel.Create();
      var portrait = new RhinoViewport { Name = "Portrait" };
      // A frustum twice as tall as it is wide, so the field of view for this portrait aspect
      // differs from the landscape Perspective view.
      portrait.SetFrustum(-0.5, 0.5, -1, 1, 1, 100);
      doc.Views.Add(portrait);
      // A named view called "Top" must not add a second camera, which the count of 1 below checks.
      doc.NamedViews.Add(new ViewInfo { Name = "Top", Viewport = new ViewportInfo() });

      string scene = Host.Export(doc);

      Assert.Contains("beginCamera \"Perspective\"\nsetFov 39.5978\n", scene);
      Assert.Contains("beginCamera \"Portrait\"\nsetFov 26.9915\n", scene);
      Assert.Contains("beginCamera \"Entrance\"\nsetFov 53.1301\n", scene);
      // A parallel view writes its frustum window and a field of view of 0.
      Assert.Contains("beginCamera \"Top\"\nsetWindow -1500 1500 -1000 1000\nsetFov 0\n", scene);
      Assert.Equal(1, Count(scene, "beginCamera \"Top\""));
    }

    [Fact]
    public void Names_BipAddedOnlyWhenMissing_3dmCutFromModelName()
    {
      string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bip");
      // The target path already ends in .bip, so no second extension may be added.
      Host.Run("DorveLioExport", DemoModel.Create(), file);

      Assert.True(File.Exists(file));
      Assert.False(File.Exists(file + ".bip"));
      // The group takes the model name with .3dm removed.
      Assert.Contains("beginGroup \"Demo\"\n", File.ReadAllText(file));
      File.Delete(file);
    }
  }
}
