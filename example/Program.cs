// The start: a short console program doing Rhino's part. It loads the DorveLio plug-in as Rhino
// does, opens a small model, then runs the commands read from standard input, one a line; a line
// that is no command clicks the control of an open panel that has that text.
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

/// <summary>
/// Builds the in-memory demo document that the example program and the tests run their commands
/// against.
/// </summary>
public static class DemoModel
{
  /// <summary>Demo.3dm, in millimetres: a layer with a child layer; a mesh with a quad face, a brep
  /// with a hole, an extrusion, a SubD and a block instance; two views and a named view.</summary>
  public static RhinoDoc Create()
  {
    var doc = new RhinoDoc { Name = "Demo.3dm", ModelUnitSystem = UnitSystem.Millimeters };
    var building = new Layer { Name = "Building", Color = Color.Gray };
    // LayerTable.Add returns the count before adding, so Building gets index 0 and Interior gets
    // 1. Interior points at Building through the Id that each Layer gets when it is constructed.
    int buildingIndex = doc.Layers.Add(building);
    int interiorIndex = doc.Layers.Add(new Layer { Name = "Interior", Color = Color.Beige, ParentLayerId = building.Id });

    var quad = new Mesh();
    quad.Vertices.AddRange(new[] { new Point3f(0, 0, 0), new Point3f(1000, 0, 0), new Point3f(1000, 1000, 0), new Point3f(0, 1000, 0) });
    quad.Faces.Add(new MeshFace(0, 1, 2, 3));
    // ColorFromObject makes the object's own red count instead of its layer's grey.
    doc.Objects.Add(quad, new ObjectAttributes { Name = "Floor", LayerIndex = buildingIndex, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(200, 40, 40) });

    var wall = Brep.CreateFromSurface(NurbsSurface.CreateFromCorners(new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1000, 0, 800), new Point3d(0, 0, 800)));
    // The hole lies in the face's parameter space. CreateFromCorners gives knots {0, 1} in both
    // directions, so the domain is 0 to 1 and the hole spans u 0.4 to 0.6 and v 0.2 to 0.6. The
    // fifth point repeats the first, which closes the degree-1 trim.
    wall.Faces[0].Loops.Add(new BrepLoop(BrepLoopType.Inner, new[] { NurbsCurve.Create(false, 1, new[] { new Point3d(0.4, 0.2, 0), new Point3d(0.6, 0.2, 0), new Point3d(0.6, 0.6, 0), new Point3d(0.4, 0.6, 0), new Point3d(0.4, 0.2, 0) }) }));
    doc.Objects.Add(wall, new ObjectAttributes { Name = "Wall", LayerIndex = buildingIndex });

    var gold = new Material { Name = "Gold" };
    // PhysicallyBased stays null until ToPhysicallyBased is called, so this call must come before
    // the three settings below.
    gold.ToPhysicallyBased();
    gold.PhysicallyBased.BaseColor = new Color4f(1f, 0.8f, 0.3f, 1f);
    gold.PhysicallyBased.Metallic = 1;
    gold.PhysicallyBased.Roughness = 0.2;
    int goldIndex = doc.Materials.Add(gold);
    // Degree 2 through four points gives order 3 and clamped knots {0, 0, 1, 2, 2}, which is order
    // + count - 2 = 5 of them, with a domain of 0 to 2. The profile is open, not closed.
    var profile = NurbsCurve.Create(false, 2, new[] { new Point3d(100, 100, 0), new Point3d(300, 100, 0), new Point3d(300, 300, 0), new Point3d(100, 300, 0) });
    doc.Objects.Add(Extrusion.Create(profile, 400), new ObjectAttributes { Name = "Column", LayerIndex = interiorIndex, MaterialIndex = goldIndex });

    var net = new Mesh();
    net.Vertices.AddRange(new[] { new Point3f(500, 500, 0), new Point3f(700, 500, 0), new Point3f(700, 700, 0), new Point3f(500, 700, 0), new Point3f(600, 600, 200) });
    net.Faces.AddRange(new[] { new MeshFace(0, 1, 4), new MeshFace(1, 2, 4), new MeshFace(2, 3, 4), new MeshFace(3, 0, 4) });
    // The five vertices and four triangles form a pyramid 200 high over a 200 by 200 square, and
    // the SubD keeps it as its control net.
    doc.Objects.Add(SubD.CreateFromMesh(net), new ObjectAttributes { Name = "Lamp", LayerIndex = interiorIndex });

    var seat = new Mesh();
    seat.Vertices.AddRange(new[] { new Point3f(0, 0, 450), new Point3f(450, 0, 450), new Point3f(0, 450, 450) });
    seat.Faces.Add(new MeshFace(0, 1, 2));
    // The chair is one triangle at height 450; the instance below moves it 200 along X and 600
    // along Y.
    int chair = doc.InstanceDefinitions.Add("Chair", "", new Point3d(), new[] { seat });
    doc.Objects.AddInstanceObject(chair, Transform.Translation(new Vector3d(200, 600, 0)), new ObjectAttributes { LayerIndex = interiorIndex });

    var perspective = new RhinoViewport { Name = "Perspective", CameraLocation = new Point3d(3000, -3000, 2000), CameraDirection = new Vector3d(-1, 1, -0.6), CameraUp = new Vector3d(0, 0, 1) };
    perspective.SetFrustum(-0.75, 0.75, -0.5, 0.5, 1, 10000);
    // Perspective is added first, so ViewTable makes it the active view, which the render test
    // expects as the active camera.
    doc.Views.Add(perspective);
    var top = new RhinoViewport { Name = "Top", IsParallelProjection = true, CameraLocation = new Point3d(500, 500, 5000) };
    top.SetFrustum(-1500, 1500, -1000, 1000, 1, 10000);
    doc.Views.Add(top);
    var entrance = new ViewportInfo { CameraLocation = new Point3d(500, -2000, 1600), CameraDirection = new Vector3d(0, 1, 0), CameraUp = new Vector3d(0, 0, 1), Camera35mmLensLength = 24 };
    doc.NamedViews.Add(new ViewInfo { Name = "Entrance", Viewport = entrance });
    return doc;
  }
}

static class Program
{
  static void Main()
  {
    // The plug-in is loaded from beside the program, before any command can run.
    RhinoHost.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "DorveLio.dll"));
    RhinoDoc.ActiveDoc = DemoModel.Create();
    string line;
    while ((line = Console.ReadLine()) != null)
    {
      string name = line.Trim();
      if (name.Length == 0)
        continue;
      // A null result means no command took the name, so the line is then tried as the label of a
      // panel control.
      var result = RhinoHost.RunCommand(name);
      if (result != null)
        Console.WriteLine(name + ": " + result);
      else if (RhinoHost.Click(name) is Eto.Forms.TextControl control)
        Console.WriteLine(control.Text + ": " + (control is Eto.Forms.CheckBox box ? (box.Checked == true ? "checked" : "unchecked") : "clicked"));
      else
        Console.WriteLine("Unknown command: " + name);
    }
  }
}
