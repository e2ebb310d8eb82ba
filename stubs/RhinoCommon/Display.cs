// Stand-in for Rhino's display types (Rhino.Display): views, viewports and colours, as plain data.
using Rhino.DocObjects;

namespace Rhino.Display
{
  public struct Color4f
  {
    public Color4f(float red, float green, float blue, float alpha)
    {
      R = red; G = green; B = blue; A = alpha;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }
  }

  public class RhinoViewport : ViewportInfo
  {
    public string Name { get; set; }
  }

  public class RhinoView
  {
    internal RhinoView(RhinoViewport viewport) => ActiveViewport = viewport;
    public RhinoViewport ActiveViewport { get; }
  }
}
