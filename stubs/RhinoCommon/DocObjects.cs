// Stand-in for Rhino's document objects (Rhino.DocObjects): objects, layers, materials, textures,
// block definitions and viewports, as plain data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
  public enum ObjectType { Brep, Mesh, Extrusion, SubD, InstanceReference }
  public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

  public class ObjectAttributes
  {
    public Guid ObjectId { get; set; }
    public string Name { get; set; }
    public bool Visible { get; set; } = true;
    public int LayerIndex { get; set; }
    public int MaterialIndex { get; set; } = -1;
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; }
  }

  public class RhinoObject
  {
    static uint lastSerialNumber;
    internal RhinoDoc Document;
    internal GeometryBase Geometry;
    Mesh[] renderMeshes = new Mesh[0];

    internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, ObjectType type)
    {
      Document = doc;
      Geometry = geometry;
      Attributes = attributes;
      if (attributes.ObjectId == Guid.Empty)
        attributes.ObjectId = Guid.NewGuid();
      ObjectType = type;
      RuntimeSerialNumber = ++lastSerialNumber;
    }

    public ObjectAttributes Attributes { get; }
    public ObjectType ObjectType { get; }
    public uint RuntimeSerialNumber { get; }
    public Guid Id => Attributes.ObjectId;
    public string Name => Attributes.Name;
    public bool Visible => Attributes.Visible;
    public RenderMaterial RenderMaterial { get; set; }

    /// <summary>
    /// frontMaterial is ignored here and only MaterialIndex is read, so a back material is never
    /// given; in Rhino, passing false gives the object's back material.
    /// </summary>
    public Material GetMaterial(bool frontMaterial) =>
      Attributes.MaterialIndex >= 0 ? Document.Materials[Attributes.MaterialIndex] : new Material { IsDefaultMaterial = true };

    public RenderMaterial GetRenderMaterial(bool frontMaterial) => RenderMaterial;

    public Mesh[] GetMeshes(MeshType meshType) => renderMeshes;

    public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
    {
      // meshType and the meshing parameters are ignored here. Breps and extrusions are meshed on
      // their control-point grid with no regard to trim loops such as holes, and a SubD gives its
      // control net, whereas Rhino tessellates the actual surface within its trims.
      renderMeshes = Geometry switch
      {
        SubD subD => new[] { subD.ControlNet },
        Extrusion extrusion => extrusion.ToBrep().RenderMeshes(),
        Brep brep => brep.RenderMeshes(),
        Mesh mesh => new[] { mesh },
        _ => new Mesh[0],
      };
      return renderMeshes.Length;
    }

    internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
      return geometry switch
      {
        Mesh => new MeshObject(doc, geometry, attributes),
        Brep => new BrepObject(doc, geometry, attributes),
        Extrusion => new ExtrusionObject(doc, geometry, attributes),
        _ => new SubDObject(doc, geometry, attributes),
      };
    }
  }

  public class MeshObject : RhinoObject
  {
    internal MeshObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a, ObjectType.Mesh) { }
    public Mesh MeshGeometry => (Mesh)Geometry;
  }

  public class BrepObject : RhinoObject
  {
    internal BrepObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a, ObjectType.Brep) { }
    public Brep BrepGeometry => (Brep)Geometry;
  }

  public class ExtrusionObject : RhinoObject
  {
    internal ExtrusionObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a, ObjectType.Extrusion) { }
    public Extrusion ExtrusionGeometry => (Extrusion)Geometry;
  }

  public class SubDObject : RhinoObject
  {
    internal SubDObject(RhinoDoc doc, GeometryBase g, ObjectAttributes a) : base(doc, g, a, ObjectType.SubD) { }
  }

  public class InstanceObject : RhinoObject
  {
    internal InstanceObject(RhinoDoc doc, InstanceDefinition definition, Transform xform, ObjectAttributes a)
      : base(doc, null, a, ObjectType.InstanceReference)
    {
      InstanceDefinition = definition;
      InstanceXform = xform;
    }

    public InstanceDefinition InstanceDefinition { get; }
    public Transform InstanceXform { get; }
  }

  public class InstanceDefinition
  {
    readonly List<RhinoObject> objects;

    internal InstanceDefinition(string name, List<RhinoObject> objects)
    {
      Name = name;
      this.objects = objects;
    }

    public string Name { get; }
    public int ObjectCount => objects.Count;
    public RhinoObject Object(int index) => objects[index];
  }

  public class Layer
  {
    internal RhinoDoc Document;
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; }
    public string Name { get; set; }
    public Color Color { get; set; }
    public bool IsVisible { get; set; } = true;
    /// <summary>
    /// Always false in this stub, whereas in Rhino a layer deleted from the layer table reports
    /// true.
    /// </summary>
    public bool IsDeleted => false;
    public Guid ParentLayerId { get; set; }
    public RenderMaterial RenderMaterial { get; set; }

    /// <summary>The layers whose parent this is, or null when there are none.</summary>
    public Layer[] GetChildren()
    {
      var children = Document.Layers.Where(l => l.ParentLayerId == Id).ToArray();
      return children.Length > 0 ? children : null;
    }
  }

  public enum TextureType
  {
    Bitmap, Diffuse = Bitmap, Bump, Transparency,
    PBR_Subsurface, PBR_SubsurfaceScattering, PBR_SubsurfaceScatteringRadius, PBR_Metallic, PBR_Roughness,
    PBR_Anisotropic, PBR_Sheen, PBR_Clearcoat, PBR_ClearcoatRoughness, PBR_OpacityIor, PBR_Emission,
    PBR_ClearcoatBump, PBR_Alpha,
  }

  public class Texture
  {
    public string FileName { get; set; }
    public bool Enabled { get; set; } = true;
    public Transform UvwTransform { get; set; } = Transform.Identity;
  }

  public class Material
  {
    Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

    public Guid Id { get; set; }
    public string Name { get; set; }
    public bool IsDefaultMaterial { get; internal set; }
    public Color DiffuseColor { get; set; }
    public Color SpecularColor { get; set; }
    public Color EmissionColor { get; set; }
    public double Reflectivity { get; set; }
    public double Shine { get; set; }
    public bool IsPhysicallyBased => PhysicallyBased != null;
    public PhysicallyBasedMaterial PhysicallyBased { get; private set; }
    public RenderMaterial RenderMaterial { get; internal set; }

    public void ToPhysicallyBased() => PhysicallyBased ??= new PhysicallyBasedMaterial();

    public Texture GetTexture(TextureType which) => textures.TryGetValue(which, out var t) ? t : null;

    public bool SetTexture(Texture texture, TextureType which)
    {
      textures[which] = texture;
      return true;
    }

    internal Material Copy()
    {
      var copy = (Material)MemberwiseClone();
      copy.textures = new Dictionary<TextureType, Texture>(textures);
      copy.PhysicallyBased = (PhysicallyBasedMaterial)PhysicallyBased?.Copy();
      return copy;
    }
  }

  public class PhysicallyBasedMaterial
  {
    public Color4f BaseColor { get; set; } = new Color4f(1, 1, 1, 1);
    public double Metallic { get; set; }
    public double Roughness { get; set; }
    public double Anisotropic { get; set; }
    public double Specular { get; set; } = 0.5;
    public double Opacity { get; set; } = 1;
    public double OpacityIOR { get; set; } = 1.5;
    public double Subsurface { get; set; }
    public Color4f SubsurfaceScatteringColor { get; set; }
    public double SubsurfaceScatteringRadius { get; set; }
    public double Clearcoat { get; set; }
    public double ClearcoatRoughness { get; set; }
    public double Sheen { get; set; }
    public double SheenTint { get; set; }
    public Color4f Emission { get; set; }
    public double Alpha { get; set; } = 1;
    internal object Copy() => MemberwiseClone();
  }

  /// <summary>A camera: location, direction, up, 35 mm lens length, projection and frustum.</summary>
  public class ViewportInfo
  {
    double left = -1, right = 1, bottom = -1, top = 1, near = 1, far = 1000;

    public Point3d CameraLocation { get; set; }
    public Vector3d CameraDirection { get; set; } = new Vector3d(0, 0, -1);
    public Vector3d CameraUp { get; set; } = new Vector3d(0, 1, 0);
    public double Camera35mmLensLength { get; set; } = 50;
    public bool IsParallelProjection { get; set; }
    public bool IsPerspectiveProjection => !IsParallelProjection;
    public double FrustumAspect => (right - left) / (top - bottom);

    public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
    {
      (this.left, this.right, this.bottom, this.top, near, far) = (left, right, bottom, top, nearDistance, farDistance);
      return true;
    }

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
    {
      (left, right, bottom, top, nearDistance, farDistance) = (this.left, this.right, this.bottom, this.top, near, far);
      return true;
    }
  }

  public class ViewInfo
  {
    public string Name { get; set; }
    public ViewportInfo Viewport { get; set; }
  }
}
