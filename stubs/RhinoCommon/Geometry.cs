// Stand-in for Rhino's geometry (Rhino.Geometry): points, transforms, meshes, NURBS, breps,
// extrusions and SubDs, as plain data. Knots are kept as Rhino keeps them, order + count - 2 of them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public struct Point3d
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
  }

  public struct Vector3d
  {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public bool Unitize()
    {
      double length = Math.Sqrt(X * X + Y * Y + Z * Z);
      if (length == 0)
        return false;
      X /= length; Y /= length; Z /= length;
      return true;
    }
  }

  public struct Point3f
  {
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
  }

  public struct Vector3f
  {
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
  }

  public struct Point2f
  {
    public Point2f(float x, float y) { X = x; Y = y; }
    public float X { get; }
    public float Y { get; }
  }

  public struct Interval
  {
    public Interval(double t0, double t1) { Min = t0; Max = t1; }
    public double Min { get; }
    public double Max { get; }
    public double this[int index] => index == 0 ? Min : Max;
  }

  public struct ControlPoint
  {
    public ControlPoint(Point3d location) { Location = location; Weight = 1; }
    public Point3d Location { get; }
    public double Weight { get; }
  }

  public struct Transform
  {
    /// <summary>
    /// A default Transform here has no matrix, so indexing it throws, whereas Rhino's default
    /// Transform is all zeros.
    /// </summary>
    double[,] m;

    public double this[int row, int column] => m[row, column];

    public static Transform Identity => Translation(new Vector3d());

    public static Transform Translation(Vector3d motion)
    {
      var t = new Transform { m = new double[4, 4] };
      for (int i = 0; i < 4; i++)
        t.m[i, i] = 1;
      (t.m[0, 3], t.m[1, 3], t.m[2, 3]) = (motion.X, motion.Y, motion.Z);
      return t;
    }

    public float[] ToFloatArray(bool rowDominant)
    {
      var result = new float[16];
      for (int row = 0; row < 4; row++)
        for (int column = 0; column < 4; column++)
          result[rowDominant ? row * 4 + column : column * 4 + row] = (float)m[row, column];
      return result;
    }
  }

  public enum MeshType { Render }

  public class MeshingParameters
  {
    public static MeshingParameters Default { get; } = new MeshingParameters();
  }

  public abstract class GeometryBase
  {
  }

  public struct MeshFace
  {
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; }
    public int B { get; }
    public int C { get; }
    public int D { get; }
    public bool IsQuad => C != D;
  }

  public class MeshVertexList : List<Point3f>
  {
    public float[] ToFloatArray() => this.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
  }

  public class Mesh : GeometryBase
  {
    public MeshVertexList Vertices { get; } = new MeshVertexList();
    public List<MeshFace> Faces { get; } = new List<MeshFace>();
    public List<Vector3f> Normals { get; } = new List<Vector3f>();
    public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
  }

  public class SubD : GeometryBase
  {
    internal Mesh ControlNet;
    public static SubD CreateFromMesh(Mesh mesh) => new SubD { ControlNet = mesh };
  }

  public class NurbsSurfaceKnotList : List<double>
  {
    public NurbsSurfaceKnotList(IEnumerable<double> knots) : base(knots) { }

    /// <summary>The knot value Rhino leaves out at the start or end; clamped knots repeat their end.</summary>
    public double SuperfluousKnot(bool start) => start ? this[0] : this[Count - 1];
  }

  public class NurbsSurfacePointList
  {
    readonly ControlPoint[,] points;
    internal NurbsSurfacePointList(ControlPoint[,] points) => this.points = points;
    public int CountU => points.GetLength(0);
    public int CountV => points.GetLength(1);
    public ControlPoint GetControlPoint(int u, int v) => points[u, v];
  }

  public class NurbsCurve : GeometryBase
  {
    public int Order { get; private set; }
    public List<double> Knots { get; private set; }
    public List<ControlPoint> Points { get; private set; }
    public Interval Domain => KnotDomain(Knots, Order);

    /// <summary>The domain of Rhino-style knots: from knot order - 2 to the one order - 1 from the end.</summary>
    internal static Interval KnotDomain(List<double> knots, int order) => new Interval(knots[order - 2], knots[knots.Count - order + 1]);

    /// <summary>A clamped curve with uniform knots through the given control points.</summary>
    public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
    {
      // periodic is ignored and the curve is always clamped, whereas Rhino builds a periodic curve
      // when it is true.
      var cps = points.Select(p => new ControlPoint(p)).ToList();
      return new NurbsCurve { Order = degree + 1, Points = cps, Knots = ClampedKnots(degree + 1, cps.Count) };
    }

    internal static List<double> ClampedKnots(int order, int count)
    {
      var knots = new List<double>();
      for (int i = 0; i < order - 1; i++)
        knots.Add(0);
      for (int i = 1; i <= count - order; i++)
        knots.Add(i);
      for (int i = 0; i < order - 1; i++)
        knots.Add(count - order + 1);
      return knots;
    }
  }

  public class NurbsSurface : GeometryBase
  {
    internal NurbsSurface(int orderU, List<double> knotsU, int orderV, List<double> knotsV, ControlPoint[,] points)
    {
      OrderU = orderU;
      OrderV = orderV;
      KnotsU = new NurbsSurfaceKnotList(knotsU);
      KnotsV = new NurbsSurfaceKnotList(knotsV);
      Points = new NurbsSurfacePointList(points);
    }

    public int OrderU { get; }
    public int OrderV { get; }
    public NurbsSurfaceKnotList KnotsU { get; }
    public NurbsSurfaceKnotList KnotsV { get; }
    public NurbsSurfacePointList Points { get; }

    /// <summary>
    /// Nothing is changed here, whereas Rhino turns the surface into rational form.
    /// </summary>
    public bool MakeRational() => true;

    public Interval Domain(int direction) =>
      direction == 0 ? NurbsCurve.KnotDomain(KnotsU, OrderU) : NurbsCurve.KnotDomain(KnotsV, OrderV);

    /// <summary>A bilinear surface through four corners, counter-clockwise from a.</summary>
    public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c, Point3d d)
    {
      var points = new ControlPoint[2, 2];
      (points[0, 0], points[1, 0], points[1, 1], points[0, 1]) = (new ControlPoint(a), new ControlPoint(b), new ControlPoint(c), new ControlPoint(d));
      return new NurbsSurface(2, NurbsCurve.ClampedKnots(2, 2), 2, NurbsCurve.ClampedKnots(2, 2), points);
    }
  }

  public enum BrepLoopType { Outer, Inner }

  public class BrepTrim
  {
    readonly NurbsCurve curve;
    internal BrepTrim(NurbsCurve curve) => this.curve = curve;
    public NurbsCurve ToNurbsCurve() => curve;
  }

  /// <summary>A loop of 2-D trim curves in the face's parameter space.</summary>
  public class BrepLoop
  {
    public BrepLoop(BrepLoopType loopType, IEnumerable<NurbsCurve> trims)
    {
      LoopType = loopType;
      Trims = trims.Select(t => new BrepTrim(t)).ToList();
    }

    public BrepLoopType LoopType { get; }
    public List<BrepTrim> Trims { get; }
  }

  public class BrepFace
  {
    readonly NurbsSurface surface;

    internal BrepFace(NurbsSurface surface)
    {
      this.surface = surface;
      Interval u = surface.Domain(0), v = surface.Domain(1);
      var corners = new[] { new Point3d(u.Min, v.Min, 0), new Point3d(u.Max, v.Min, 0), new Point3d(u.Max, v.Max, 0), new Point3d(u.Min, v.Max, 0) };
      Loops.Add(new BrepLoop(BrepLoopType.Outer, Enumerable.Range(0, 4).Select(i => NurbsCurve.Create(false, 1, new[] { corners[i], corners[(i + 1) % 4] }))));
    }

    public List<BrepLoop> Loops { get; } = new List<BrepLoop>();
    public NurbsSurface ToNurbsSurface() => surface;

    /// <summary>The face meshed on its control-point grid.</summary>
    internal Mesh ControlGridMesh()
    {
      var mesh = new Mesh();
      var points = surface.Points;
      for (int v = 0; v < points.CountV; v++)
        for (int u = 0; u < points.CountU; u++)
        {
          var p = points.GetControlPoint(u, v).Location;
          mesh.Vertices.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
        }
      for (int v = 0; v + 1 < points.CountV; v++)
        for (int u = 0; u + 1 < points.CountU; u++)
        {
          int a = v * points.CountU + u;
          mesh.Faces.Add(new MeshFace(a, a + 1, a + 1 + points.CountU, a + points.CountU));
        }
      return mesh;
    }
  }

  public class Brep : GeometryBase
  {
    public List<BrepFace> Faces { get; } = new List<BrepFace>();

    /// <summary>A one-face brep whose outer loop runs round the surface's domain.</summary>
    public static Brep CreateFromSurface(NurbsSurface surface)
    {
      var brep = new Brep();
      brep.Faces.Add(new BrepFace(surface));
      return brep;
    }

    /// <summary>
    /// For anything but an Extrusion this stub gives null, whereas Rhino also converts breps,
    /// surfaces and other geometry that has a brep form.
    /// </summary>
    public static Brep TryConvertBrep(GeometryBase geometry) => (geometry as Extrusion)?.ToBrep();

    internal Mesh[] RenderMeshes() => Faces.Select(f => f.ControlGridMesh()).ToArray();
  }

  /// <summary>A profile curve extruded straight up along Z.</summary>
  public class Extrusion : GeometryBase
  {
    NurbsCurve profile;
    double height;

    public static Extrusion Create(NurbsCurve planarCurve, double height) => new Extrusion { profile = planarCurve, height = height };

    public bool HasBrepForm => true;

    /// <summary>The ruled surface between the profile and its copy at the top.</summary>
    public Brep ToBrep()
    {
      var points = new ControlPoint[profile.Points.Count, 2];
      for (int i = 0; i < profile.Points.Count; i++)
      {
        var p = profile.Points[i].Location;
        points[i, 0] = new ControlPoint(p);
        points[i, 1] = new ControlPoint(new Point3d(p.X, p.Y, p.Z + height));
      }
      // Only the side wall is built, with no end caps, whereas Rhino's capped extrusions also get
      // top and bottom faces.
      return Brep.CreateFromSurface(new NurbsSurface(profile.Order, profile.Knots, 2, new List<double> { 0, height }, points));
    }
  }
}
