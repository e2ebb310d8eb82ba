// Stand-in for Rhino's document tables (Rhino.DocObjects.Tables), as plain lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
  public class LayerTable : List<Layer>
  {
    readonly RhinoDoc doc;
    internal LayerTable(RhinoDoc doc) => this.doc = doc;

    public new int Add(Layer layer)
    {
      layer.Document = doc;
      layer.Index = Count;
      base.Add(layer);
      return layer.Index;
    }
  }

  public class MaterialTable : List<Material>
  {
    public new int Add(Material material)
    {
      if (material.Id == Guid.Empty)
        material.Id = Guid.NewGuid();
      base.Add(material);
      return Count - 1;
    }
  }

  public class ObjectTable : List<RhinoObject>
  {
    readonly RhinoDoc doc;
    internal ObjectTable(RhinoDoc doc) => this.doc = doc;

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      var obj = RhinoObject.Create(doc, geometry, attributes ?? new ObjectAttributes());
      base.Add(obj);
      return obj.Id;
    }

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
      var obj = new InstanceObject(doc, doc.InstanceDefinitions[instanceDefinitionIndex], instanceXform, attributes ?? new ObjectAttributes());
      base.Add(obj);
      return obj.Id;
    }

    /// <summary>Replaces an object's geometry by a new object with the same attributes and a new
    /// runtime serial number.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry)
    {
      int index = FindIndex(o => o.Id == objectId);
      if (index < 0)
        return false;
      this[index] = RhinoObject.Create(doc, geometry, this[index].Attributes);
      return true;
    }

    public RhinoObject[] FindByLayer(Layer layer) => this.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
  }

  public class InstanceDefinitionTable : List<InstanceDefinition>
  {
    readonly RhinoDoc doc;
    internal InstanceDefinitionTable(RhinoDoc doc) => this.doc = doc;

    /// <summary>
    /// description and basePoint are ignored here, whereas Rhino stores both with the block
    /// definition and uses the base point as its origin.
    /// </summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry)
    {
      var objects = geometry.Select(g => RhinoObject.Create(doc, g, new ObjectAttributes())).ToList();
      base.Add(new InstanceDefinition(name, objects));
      return Count - 1;
    }
  }

  public class ViewTable : List<RhinoView>
  {
    public RhinoView ActiveView { get; set; }

    public RhinoView Add(RhinoViewport viewport)
    {
      var view = new RhinoView(viewport);
      base.Add(view);
      ActiveView ??= view;
      return view;
    }
  }

  public class NamedViewTable : List<ViewInfo>
  {
  }

  public class BitmapTable
  {
    /// <summary>Gives the full path of an existing file, else null.</summary>
    public bool Find(string name, bool createFile, out string fileName)
    {
      fileName = File.Exists(name) ? Path.GetFullPath(name) : null;
      return fileName != null;
    }
  }
}
