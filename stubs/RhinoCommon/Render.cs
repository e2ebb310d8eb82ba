// Stand-in for Rhino's render content (Rhino.Render): a render material that simulates a Material.
using System;
using Rhino.DocObjects;

namespace Rhino.Render
{
  public abstract class RenderTexture
  {
    public enum TextureGeneration { Allow }
  }

  public class RenderMaterial
  {
    Material material;

    public Guid Id { get; } = Guid.NewGuid();
    public string TypeName { get; set; }

    public static RenderMaterial CreateBasicMaterial(Material material) =>
      new RenderMaterial { material = material, TypeName = "Custom" };

    /// <summary>Fills the given material from this render material's own.</summary>
    public void SimulateMaterial(ref Material simulation, RenderTexture.TextureGeneration tg)
    {
      simulation = material.Copy();
      simulation.Id = Id;
      simulation.RenderMaterial = this;
    }
  }
}
