/*
 * Walks a Rhino document and streams its cameras, layer tree and visible objects to a native
 * renderer through UnsafeNativeMethods calls that must be made in matching begin/end pairs.
 * outputDocument sends viewport and named-view cameras first, then opens a document group and
 * recurses through root layers with outputLayer, which opens a group per visible layer, hands each
 * object to outputObject and recurses into child layers. Geometry is sent as triangle objects
 * (plus trimmed NURBS faces for breps and extrusions), each wrapped in an instance whose material
 * getMaterial picks and outputMaterial translates. The plugin's instanceMap and nurbsInstanceMap
 * map object ids to native ids, so an object met twice in one pass is sent as an instance of
 * geometry already sent. LayerDatas keeps per-layer and per-object snapshots that decide whether a
 * group's contents are re-sent; cameraNames and both id maps are cleared at the end of each
 * document pass.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino;
using System.Text;
using System.Drawing;
using EltaLor;

namespace DorveLio
{
    class DorveLioExport
    {
        /// <summary>
        /// Names of cameras already sent during the current document pass; viewports and named
        /// views share it, so a name is sent once even if both tables contain it. outputDocument
        /// empties it at the end of each pass.
        /// </summary>
        static List<string> cameraNames = new List<string>();

        /// <summary>
        /// Return a material for the object, if possible, else default to the layer material
        /// </summary>
        /// <remarks>
        /// Ordered by what we think best represents the object material.
        /// 1) The Rhino object's assigned material
        /// 2) The Rhino object's assigned render material
        /// 3) The render material of the Rhino object's layer
        /// 4) The color of the Rhino object
        /// 5) The color of the Rhino object's layer
        /// </remarks>
        /// <param name="obj">Rhino object</param>
        /// <param name="layer">Rhino object's layer</param>
        private static Material getMaterial(RhinoObject obj, Layer layer)
        {
            //try to get a material from the object
            Material material = null;
            bool outputMaterial = false;
            {
                // The true argument asks for the front-face material; a default material or one
                // with an empty Id is not accepted and the search moves on.
                Material mat = obj.GetMaterial(true);
                if (mat != null && !mat.IsDefaultMaterial && mat.Id != Guid.Empty)
                {
                    material = mat;
                    return material;
                }
            }
            if (!outputMaterial)
            {
                // A render material is converted with SimulateMaterial into a classic Material,
                // with texture generation allowed so bitmap textures can appear on the result.
                Rhino.Render.RenderMaterial mat = obj.GetRenderMaterial(true);
                if (mat != null && mat.Id != Guid.Empty)
                {
                    Material material1 = new Material();
                    mat.SimulateMaterial(ref material1, Rhino.Render.RenderTexture.TextureGeneration.Allow);
                    // Only a simulated material with a non-empty Id is accepted; the layer
                    // fallback below has no such Id check.
                    if (material1 != null && material1.Id != Guid.Empty)
                    {
                        material = material1;
                        return material;
                    }
                }
            }

            //fall back to the layer material
            if (!outputMaterial)
            {
                // The layer's render material is simulated the same way as the object's; when the
                // layer has none, the colour fallbacks below are used.
                Rhino.Render.RenderMaterial mat = layer.RenderMaterial;
                if (mat != null)
                {
                    Material material1 = new Material();
                    mat.SimulateMaterial(ref material1, Rhino.Render.RenderTexture.TextureGeneration.Allow);
                    if (material1 != null)
                    {
                        material = material1;
                        return material;
                    }
                }
            }

            //if there is no material, fall back to default
            if (!outputMaterial && obj.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject)
            {
                // Builds a plain material from the object's own colour; the name encodes the RGB
                // values, so pure red gives "Color:255:0:0" and every object of the same colour
                // gets the same name.
                material = new Material();
                material.DiffuseColor = obj.Attributes.ObjectColor;
                material.SpecularColor = Color.White;
                material.Reflectivity = 1.0;
                material.Shine = 255.0f;
                material.Name = string.Format("Color:{0}:{1}:{2}", material.DiffuseColor.R, material.DiffuseColor.G, material.DiffuseColor.B);
                return material;
            }
            if (!outputMaterial)
            {
                // Last fallback uses the layer colour; a layer named Walls with colour
                // (200,200,200) gives the name "Walls:200:200:200".
                material = new Material();
                material.DiffuseColor = layer.Color;
                material.SpecularColor = Color.White;
                material.Reflectivity = 1.0;
                material.Shine = 255.0f;
                string layerName = layer.Name;
                material.Name = string.Format("{0}:{1}:{2}:{3}", layerName, material.DiffuseColor.R, material.DiffuseColor.G, material.DiffuseColor.B);
                return material;
            }
            return material;
        }

        /// <summary>
        /// Sends one texture slot of the material to the OpenPBR parameter given, but only when the
        /// texture is enabled, has a file name and the active document's bitmap table resolves that
        /// name to a non-empty path.
        /// </summary>
        private static void outputTexture(Material material, TextureType textureType, OpenPBRParameter openPBRParameter)
        {
            Texture texture = material.GetTexture(textureType);
            if (texture != null && texture.Enabled && texture.FileName != null && texture.FileName.Length > 0)
            {
                string filepath = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(texture.FileName, true, out filepath);
                if (filepath != null && filepath.Length > 0)
                {
                    UnsafeNativeMethods.setTexture((int)openPBRParameter, Encoding.UTF8.GetBytes(filepath));
                    // The scale is the reciprocal of the UVW transform's diagonal: a U entry of 4
                    // gives a scale of 0.25 for that axis.
                    UnsafeNativeMethods.setTextureScale((int)openPBRParameter, (float)(1.0 / texture.UvwTransform[0, 0]), (float)(1.0 / texture.UvwTransform[1, 1]));
                }
            }
        }

        /// <summary>
        /// Translates a Rhino material into native material calls, choosing between an OpenPBR
        /// description and the classic diffuse/specular one from the plugin settings.
        /// </summary>
        private static void outputMaterial(Material material)
        {
            // Materials without a name are sent as "(unnamed)" so the native side always gets a
            // non-empty name.
            string name = "(unnamed)";
            if (!string.IsNullOrEmpty(material.Name))
            {
                name = material.Name;
            }

            //Rhino uses bitmaps to simulate textures in color calculations.  As a result, we need to assume gamma when we export simulated colors.
            float original_gamma = 2.0f;

            // OpenPBR is used whenever the plugin setting is on, or while a scene export runs with
            // the export-only setting on.
            if (DorveLioPlugin.Instance.useOpenPBR || (DorveLioPlugin.Instance.exportingScene && DorveLioPlugin.Instance.useOpenPBRonExport))
            {
                //We are using OpenPBR
                UnsafeNativeMethods.setUseOpenPBR(true);
                // setMaterial starts the native material, so it comes after setUseOpenPBR and
                // before any name or property calls.
                UnsafeNativeMethods.setMaterial();
                UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(name));
                // EmissionColor is a 0–255 colour, so each channel is divided by 255 before the
                // gamma power: 128 gives about 0.502, squared to about 0.252.
                UnsafeNativeMethods.setEmissionColor((float)Math.Pow(material.EmissionColor.R / 255.0, original_gamma), (float)Math.Pow(material.EmissionColor.G / 255.0, original_gamma), (float)Math.Pow(material.EmissionColor.B / 255.0, original_gamma));
                // Default emission luminance; the physically based branch can replace it further
                // down.
                UnsafeNativeMethods.setEmissionLuminance(1000.0f);

                if (material.IsPhysicallyBased)
                {
                    //We will try to get as much information out of the physically based workflow as possible
                    PhysicallyBasedMaterial pbrMaterial = material.PhysicallyBased;

                    //Base Layer
                    UnsafeNativeMethods.setBaseColor((float)Math.Pow(pbrMaterial.BaseColor.R, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.G, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.B, original_gamma));
                    UnsafeNativeMethods.setSpecularColor((float)Math.Pow(pbrMaterial.BaseColor.R, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.G, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.B, original_gamma));
                    UnsafeNativeMethods.setBaseMetalness((float)pbrMaterial.Metallic);
                    UnsafeNativeMethods.setBaseDiffuseRoughness((float)pbrMaterial.Roughness);

                    //Specular Layer
                    UnsafeNativeMethods.setSpecularWeight(1.0f);
                    UnsafeNativeMethods.setSpecularRoughness((float)pbrMaterial.Roughness);
                    UnsafeNativeMethods.setSpecularRoughnessAnisotropy((float)pbrMaterial.Anisotropic);
                    // Transmission is the complement of opacity: an opacity of 0.25 gives t =
                    // 0.75.
                    float t = (float)(1.0 - pbrMaterial.Opacity);
                    float specularIor = (float)pbrMaterial.OpacityIOR;

                    //If the transmission is high, use the specified IOR
                    //If the transmission is low, compute an IOR from the dielectric specular strength
                    if (t < 0.5)
                    {
                        // For mostly opaque materials the IOR comes from the dielectric
                        // reflectance: (1 + sqrt(s)) / (1 - sqrt(s)), so a Specular of 0.04 gives
                        // 1.2 / 0.8 = 1.5.
                        if (pbrMaterial.Specular < 1)
                        {
                            specularIor = (float)((Math.Sqrt(pbrMaterial.Specular) + 1.0) / (1.0 - Math.Sqrt(pbrMaterial.Specular)));
                        }
                        else
                        {
                            // At Specular 1 or above the formula's denominator would be zero or
                            // negative, so a fixed IOR of 400 is sent instead.
                            specularIor = 400;
                        }
                    }
                    UnsafeNativeMethods.setSpecularIor(specularIor);

                    //Transmission
                    UnsafeNativeMethods.setTransmissionWeight(t);
                    UnsafeNativeMethods.setTransmissionColor((float)Math.Pow(pbrMaterial.BaseColor.R, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.G, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.B, original_gamma));

                    //Subsurface
                    UnsafeNativeMethods.setSubsurfaceWeight((float)pbrMaterial.Subsurface);
                    UnsafeNativeMethods.setSubsurfaceColor((float)Math.Pow(pbrMaterial.SubsurfaceScatteringColor.R, original_gamma), (float)Math.Pow(pbrMaterial.SubsurfaceScatteringColor.G, original_gamma), (float)Math.Pow(pbrMaterial.SubsurfaceScatteringColor.B, original_gamma));
                    UnsafeNativeMethods.setSubsurfaceRadius((float)pbrMaterial.SubsurfaceScatteringRadius);

                    //Coat Layer
                    UnsafeNativeMethods.setCoatWeight((float)pbrMaterial.Clearcoat);
                    UnsafeNativeMethods.setCoatRoughness((float)pbrMaterial.ClearcoatRoughness);

                    //Fuzz Layer
                    UnsafeNativeMethods.setFuzzWeight((float)pbrMaterial.Sheen);
                    // Fuzz colour blends from white toward the base colour by SheenTint before
                    // gamma: tint 0.5 with a red of 0.2 gives 0.5 + 0.1 = 0.6, squared to 0.36.
                    UnsafeNativeMethods.setFuzzColor((float)Math.Pow(((1.0 - pbrMaterial.SheenTint) + pbrMaterial.BaseColor.R * pbrMaterial.SheenTint), original_gamma),
                                                        (float)Math.Pow(((1.0 - pbrMaterial.SheenTint) + pbrMaterial.BaseColor.G * pbrMaterial.SheenTint), original_gamma),
                                                        (float)Math.Pow(((1.0 - pbrMaterial.SheenTint) + pbrMaterial.BaseColor.B * pbrMaterial.SheenTint), original_gamma));

                    //Emission
                    float pbrEmissionMax = Math.Max(Math.Max(pbrMaterial.Emission.R, pbrMaterial.Emission.G), pbrMaterial.Emission.B);
                    // EmissionColor channels are 0–255 integers, while the PBR emission channels
                    // are floats that may exceed 1.
                    float emissionColorMax = Math.Max(Math.Max(material.EmissionColor.R, material.EmissionColor.G), material.EmissionColor.B);
                    // A black emission colour leaves the 1000 default luminance in place, since
                    // the ratio below would divide by zero.
                    if (emissionColorMax > 0)
                    {
                        // Luminance is the PBR emission peak relative to the 0–1 emission colour
                        // peak, times 700: a PBR peak of 2.0 with an emission colour peak of 255
                        // gives 2 / 1 × 700 = 1400.
                        UnsafeNativeMethods.setEmissionLuminance(pbrEmissionMax / (emissionColorMax / 255.0f) * 700.0f);
                    }

                    //Alpha
                    UnsafeNativeMethods.setGeometryOpacity((float)pbrMaterial.Alpha);

                    //Textures
                    outputTexture(material, TextureType.PBR_Subsurface, OpenPBRParameter.SubsurfaceWeight);
                    // Each call below sends a texture only if that slot is set and resolvable;
                    // empty slots leave the scalar values sent above.
                    outputTexture(material, TextureType.PBR_SubsurfaceScattering, OpenPBRParameter.SubsurfaceColor);
                    outputTexture(material, TextureType.PBR_SubsurfaceScatteringRadius, OpenPBRParameter.SubsurfaceRadius);
                    outputTexture(material, TextureType.PBR_Metallic, OpenPBRParameter.BaseMetalness);
                    outputTexture(material, TextureType.PBR_Roughness, OpenPBRParameter.BaseDiffuseRoughness);
                    outputTexture(material, TextureType.PBR_Anisotropic, OpenPBRParameter.SpecularRoughnessAnisotropy);
                    outputTexture(material, TextureType.PBR_Sheen, OpenPBRParameter.FuzzWeight);
                    outputTexture(material, TextureType.PBR_Clearcoat, OpenPBRParameter.CoatWeight);
                    outputTexture(material, TextureType.PBR_ClearcoatRoughness, OpenPBRParameter.CoatRoughness);
                    // The opacity IOR texture is sent only when transmission dominates, matching
                    // the case where the scalar IOR came from OpacityIOR rather than from
                    // Specular.
                    if (t >= 0.5)
                    {
                        outputTexture(material, TextureType.PBR_OpacityIor, OpenPBRParameter.SpecularIor);
                    }
                    outputTexture(material, TextureType.PBR_Emission, OpenPBRParameter.EmissionColor);
                    outputTexture(material, TextureType.PBR_ClearcoatBump, OpenPBRParameter.GeometryCoatNormal);
                    outputTexture(material, TextureType.PBR_Alpha, OpenPBRParameter.GeometryOpacity);
                    // The diffuse texture drives both base and specular colour, mirroring the
                    // shared base colour above.
                    outputTexture(material, TextureType.Diffuse, OpenPBRParameter.BaseColor);
                    outputTexture(material, TextureType.Diffuse, OpenPBRParameter.SpecularColor);
                    outputTexture(material, TextureType.Bump, OpenPBRParameter.GeometryNormal);
                    // Both the PBR alpha texture and the transparency texture target
                    // GeometryOpacity; the transparency one is sent second.
                    outputTexture(material, TextureType.Transparency, OpenPBRParameter.GeometryOpacity);
                }
                else
                {
                    // Non-physically based materials restart the material with OpenPBR off and are
                    // described by diffuse colour and the classic texture slots only.
                    UnsafeNativeMethods.setUseOpenPBR(false);
                    UnsafeNativeMethods.setMaterial();
                    UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(name));
                    UnsafeNativeMethods.setDiffuse((float)Math.Pow(material.DiffuseColor.R / 255.0, original_gamma), (float)Math.Pow(material.DiffuseColor.G / 255.0, original_gamma), (float)Math.Pow(material.DiffuseColor.B / 255.0, original_gamma));
                    handleTextures(material);
                }
            }
            else
            {
                // Classic path: OpenPBR is switched off before setMaterial, as in the branch
                // above.
                UnsafeNativeMethods.setUseOpenPBR(false);
                UnsafeNativeMethods.setMaterial();
                UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(name));
                if (material.IsPhysicallyBased)
                {
                    PhysicallyBasedMaterial pbrMaterial = material.PhysicallyBased;
                    UnsafeNativeMethods.setDiffuse((float)Math.Pow(pbrMaterial.BaseColor.R, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.G, original_gamma), (float)Math.Pow(pbrMaterial.BaseColor.B, original_gamma));
                    // For physically based materials the scalar PBR values are sent directly,
                    // without gamma, since they are not colours.
                    UnsafeNativeMethods.setSpecular((float)pbrMaterial.Specular);
                    UnsafeNativeMethods.setRoughness((float)pbrMaterial.Roughness);
                    UnsafeNativeMethods.setMetallic((float)pbrMaterial.Metallic);
                    UnsafeNativeMethods.setIOR((float)pbrMaterial.OpacityIOR);
                    Rhino.Render.RenderMaterial renderMaterial = material.RenderMaterial;
                    if (renderMaterial != null)
                    {
                        // The render material's type name picks a native type code; when there is
                        // no render material no type code is sent at all.
                        string renderMaterialType = renderMaterial.TypeName;
                        if (renderMaterialType == "Plastic")
                        {
                            UnsafeNativeMethods.setMaterialType(0);
                        }
                        else if (renderMaterialType == "Metal")
                        {
                            UnsafeNativeMethods.setMaterialType(1);
                        }
                        else if (renderMaterialType == "Glass")
                        {
                            UnsafeNativeMethods.setMaterialType(2);
                        }
                        else if (renderMaterialType == "Emission")
                        {
                            // Emission materials send their emission colour as the diffuse colour,
                            // replacing the base colour sent above.
                            UnsafeNativeMethods.setDiffuse((float)Math.Pow(pbrMaterial.Emission.R, original_gamma), (float)Math.Pow(pbrMaterial.Emission.G, original_gamma), (float)Math.Pow(pbrMaterial.Emission.B, original_gamma));
                            UnsafeNativeMethods.setMaterialType(3);
                        }
                        else if (renderMaterialType == "Paint")
                        {
                            UnsafeNativeMethods.setMaterialType(5);
                        }
                        else if (renderMaterialType == "Gem")
                        {
                            UnsafeNativeMethods.setMaterialType(6);
                        }
                        else
                        {
                            // Any render material type not named above gets code 4.
                            UnsafeNativeMethods.setMaterialType(4);
                        }
                    }
                }
                else
                {
                    // Classic materials send their 0–255 diffuse colour normalised and
                    // gamma-raised, as for the emission colour.
                    UnsafeNativeMethods.setDiffuse((float)Math.Pow(material.DiffuseColor.R / 255.0, original_gamma), (float)Math.Pow(material.DiffuseColor.G / 255.0, original_gamma), (float)Math.Pow(material.DiffuseColor.B / 255.0, original_gamma));
                }

                // Textures are sent for both physically based and classic materials on this path.
                handleTextures(material);
            }
        }

        /// <summary>
        /// Sends the diffuse, bump and transparency textures through their dedicated native calls,
        /// each guarded by enabled state and a non-empty file name.
        /// </summary>
        private static void handleTextures(Material material)
        {
            Texture diffuse_map = material.GetTexture(TextureType.Diffuse);
            if (diffuse_map != null && diffuse_map.Enabled && diffuse_map.FileName != null && diffuse_map.FileName.Length > 0)
            {
                string filepath = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(diffuse_map.FileName, true, out filepath);
                if (filepath != null && filepath.Length > 0)
                {
                    UnsafeNativeMethods.setDiffuseTexture(Encoding.UTF8.GetBytes(filepath));
                }
                // The scale is sent whenever the slot is active, even when the bitmap lookup found
                // no path and no texture call was made.
                UnsafeNativeMethods.setDiffuseTextureScale((float)(1.0 / diffuse_map.UvwTransform[0, 0]), (float)(1.0 / diffuse_map.UvwTransform[1, 1]));
            }

            Texture bump_map = material.GetTexture(TextureType.Bump);
            if (bump_map != null && bump_map.Enabled && bump_map.FileName.Length > 0)
            {
                string filepath = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(bump_map.FileName, true, out filepath);
                if (filepath != null && filepath.Length > 0)
                {
                    UnsafeNativeMethods.setBumpTexture(Encoding.UTF8.GetBytes(filepath));
                }
                UnsafeNativeMethods.setBumpTextureScale((float)(1.0 / bump_map.UvwTransform[0, 0]), (float)(1.0 / bump_map.UvwTransform[1, 1]));
            }

            Texture opacity_map = material.GetTexture(TextureType.Transparency);
            if (opacity_map != null && opacity_map.Enabled && opacity_map.FileName.Length > 0)
            {
                string filepath = null;
                RhinoDoc.ActiveDoc.Bitmaps.Find(opacity_map.FileName, true, out filepath);
                if (filepath != null && filepath.Length > 0)
                {
                    UnsafeNativeMethods.setOpacityTexture(Encoding.UTF8.GetBytes(filepath));
                }
                UnsafeNativeMethods.setOpacityTextureScale((float)(1.0 / opacity_map.UvwTransform[0, 0]), (float)(1.0 / opacity_map.UvwTransform[1, 1]));
            }
        }

        /// <summary>
        /// Appends one mesh to the triangle object opened by the caller; offset carries the number
        /// of vertices already sent so several meshes can share one object.
        /// </summary>
        private static void outputMesh(Mesh mesh, ref int offset)
        {
            //vertices
            {
                // Vertices go as a flat x, y, z float array, so the length passed is three times
                // the vertex count.
                float[] v = mesh.Vertices.ToFloatArray();
                UnsafeNativeMethods.addVertices(v, v.Length);
            }

            //indices
            {
                var i = new List<int>();
                foreach (MeshFace face in mesh.Faces)
                {
                    // Quads are split along the A–C diagonal into triangles A,B,C and A,C,D;
                    // triangles go through unchanged.
                    if (face.IsQuad)
                    {
                        // Indices are shifted by offset: if an earlier mesh sent 8 vertices, this
                        // mesh's vertex 0 becomes index 8.
                        i.Add(face.A + offset);
                        i.Add(face.B + offset);
                        i.Add(face.C + offset);
                        i.Add(face.A + offset);
                        i.Add(face.C + offset);
                        i.Add(face.D + offset);
                    }
                    else
                    {
                        i.Add(face.A + offset);
                        i.Add(face.B + offset);
                        i.Add(face.C + offset);
                    }
                }
                int[] indices = i.ToArray();
                UnsafeNativeMethods.addIndices(indices, indices.Length);
                // offset is advanced only after all indices of this mesh are built, so they refer
                // to the previous running total.
                offset += mesh.Vertices.Count;
            }

            //normals
            {
                // Normals and UVs are flattened in vertex order; a mesh with no normals or texture
                // coordinates sends an empty array of length 0.
                var n = new List<float>();
                foreach (Vector3f normal in mesh.Normals)
                {
                    n.Add(normal.X);
                    n.Add(normal.Y);
                    n.Add(normal.Z);
                }
                float[] normals = n.ToArray();
                UnsafeNativeMethods.addNormals(normals, normals.Length);
            }

            //uvs
            {
                var u = new List<float>();
                foreach (Point2f uv in mesh.TextureCoordinates)
                {
                    u.Add(uv.X);
                    u.Add(uv.Y);
                }
                float[] uvs = u.ToArray();
                UnsafeNativeMethods.addUvs(uvs, uvs.Length);
            }
        }

        /// <summary>
        /// Sends one NURBS surface into the NURBS object the caller has opened: domain, orders,
        /// knot vectors, then control points.
        /// </summary>
        private static void outputNURBS(NurbsSurface nurbsSurf)
        {
            // Making the surface rational gives every control point a weight, which is sent with
            // each point below.
            nurbsSurf.MakeRational();

            Interval u_interval = nurbsSurf.Domain(0);
            Interval v_interval = nurbsSurf.Domain(1);
            double u_start = u_interval[0];
            double u_end = u_interval[1];
            double v_start = v_interval[0];
            double v_end = v_interval[1];
            int u_order = nurbsSurf.OrderU;
            int v_order = nurbsSurf.OrderV;
            // Parameter ranges and orders are sent before knots and control points.
            UnsafeNativeMethods.setNURBSParams(u_start, u_end, v_start, v_end, u_order, v_order);
            nurbsSurf.KnotsU.SuperfluousKnot(true);

            {
                List<double> knots = new List<double>();
                // Rhino stores order + count - 2 knots; the first and last knots are repeated once
                // more to reach the full order + count form, so a cubic with 4 points goes from
                // [0,0,0,1,1,1] to [0,0,0,0,1,1,1,1].
                knots.Add(nurbsSurf.KnotsU[0]);
                for (int i = 0; i < nurbsSurf.KnotsU.Count; i++)
                {
                    knots.Add(nurbsSurf.KnotsU[i]);
                }
                knots.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
                double[] knotsU = knots.ToArray();

                knots = new List<double>();
                knots.Add(nurbsSurf.KnotsV[0]);
                for (int i = 0; i < nurbsSurf.KnotsV.Count; i++)
                {
                    knots.Add(nurbsSurf.KnotsV[i]);
                }
                knots.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
                double[] knotsV = knots.ToArray();
                // Both knot vectors are sent in one call, each with its own length.
                UnsafeNativeMethods.addSurfaceKnots(knotsU, knotsU.Length, knotsV, knotsV.Length);
            }

            // Control points are sent row by row, with u varying fastest inside each v.
            for (int v = 0; v < nurbsSurf.Points.CountV; v++)
            {
                for (int u = 0; u < nurbsSurf.Points.CountU; u++)
                {
                    ControlPoint cp = nurbsSurf.Points.GetControlPoint(u, v);
                    UnsafeNativeMethods.addSurfaceControlPoint(cp.Location.X, cp.Location.Y, cp.Location.Z, cp.Weight);
                }
            }
        }

        /// <summary>
        /// Sends each brep face as its own trimmed NURBS object plus an instance, and records the
        /// native ids under the object's id. The caller must have created the object's list in
        /// nurbsInstanceMap first, since ids are appended to it.
        /// </summary>
        public static void outputBrep(Brep brep, RhinoObject obj, Layer layer, string objectName)
        {
            // try to use brep trimming if possible
            foreach (BrepFace face in brep.Faces)
            {
                // The face's untrimmed surface is converted; trimming comes from the loops below.
                // Faces that fail conversion are skipped.
                NurbsSurface surf = face.ToNurbsSurface();

                if (surf != null)
                {
                    UnsafeNativeMethods.beginNURBSObject(Encoding.UTF8.GetBytes(objectName));
                    outputNURBS(surf);

                    foreach (BrepLoop loop in face.Loops)
                    {
                        // Each loop is announced by its trim count and an inside flag before its
                        // trims, so the native side can group trims by loop.
                        UnsafeNativeMethods.addTrimCount(loop.Trims.Count);
                        int inside;
                        // Inner loops (holes) send 0; every other loop type sends 1.
                        if (loop.LoopType == BrepLoopType.Inner)
                        {
                            inside = 0;
                        }
                        else
                        {
                            inside = 1;
                        }
                        UnsafeNativeMethods.addTrimInside(inside);

                        foreach (BrepTrim trim in loop.Trims)
                        {
                            // Trim curves live in the face's 2D parameter space, so only X, Y and
                            // the weight of each control point are sent.
                            NurbsCurve curve = trim.ToNurbsCurve();

                            UnsafeNativeMethods.addTrimOrder(curve.Order);

                            // Same end-knot padding as for the surface knots.
                            List<double> knots = new List<double>();
                            knots.Add(curve.Knots[0]);
                            for (int i = 0; i < curve.Knots.Count; i++)
                            {
                                knots.Add(curve.Knots[i]);
                            }
                            knots.Add(curve.Knots[curve.Knots.Count - 1]);
                            double[] knotsArray = knots.ToArray();
                            UnsafeNativeMethods.addTrimKnots(knotsArray, knotsArray.Length);
                            UnsafeNativeMethods.addTrimDomain(curve.Domain.Min, curve.Domain.Max);

                            foreach (ControlPoint cp in curve.Points)
                            {
                                UnsafeNativeMethods.addTrimControlPoint(cp.Location.X, cp.Location.Y, cp.Weight);
                            }
                        }

                    }

                    int id = 0;
                    // endNURBSObject returns the native id of the finished surface through id; the
                    // instance below refers to it.
                    UnsafeNativeMethods.endNURBSObject(ref id);

                    UnsafeNativeMethods.beginNURBSInstance(Encoding.UTF8.GetBytes(objectName));
                    UnsafeNativeMethods.setInstanceId(id);
                    // The material is looked up and sent per face, so every face instance carries
                    // the object's material.
                    outputMaterial(getMaterial(obj, layer));
                    UnsafeNativeMethods.endNURBSInstance();

                    DorveLioPlugin.Instance.nurbsInstanceMap[obj.Id].Add(id);
                }
            }
        }

        /// <summary>
        /// Sends an object's render meshes as one triangle object plus one instance, and records
        /// the native id in instanceMap.
        /// </summary>
        public static void outputObjectMeshes(RhinoObject obj, Layer layer, string instanceName)
        {
            string objectName = obj.Name;
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = layer.Name;
            }

            // When no render mesh exists yet, meshes are created with default parameters and
            // fetched again; if that also yields nothing, nothing is sent and no id is recorded.
            Mesh[] meshes = obj.GetMeshes(MeshType.Render);
            if (meshes.Length == 0 && obj.CreateMeshes(MeshType.Render, MeshingParameters.Default, false) > 0)
            {
                meshes = obj.GetMeshes(MeshType.Render);
            }

            if (meshes.Length > 0)
            {
                // One shared offset lets all render meshes of the object be concatenated into a
                // single triangle object; meshes without faces are skipped.
                int offset = 0;
                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objectName));
                foreach (Mesh mesh in meshes)
                {
                    if (mesh.Faces.Count > 0)
                    {
                        outputMesh(mesh, ref offset);
                    }
                }
                int id = 0;
                // endTriangleObject returns the native id of the triangle object, which the
                // instance and instanceMap then use.
                UnsafeNativeMethods.endTriangleObject(ref id);

                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(id);
                outputMaterial(getMaterial(obj, layer));
                UnsafeNativeMethods.endInstanceObject();

                DorveLioPlugin.Instance.instanceMap[obj.Id] = id;
            }
        }

        /// <summary>
        /// Sends a brep object both as meshes and as trimmed NURBS faces, reusing native ids
        /// already recorded in this pass.
        /// </summary>
        public static void outputBrepObject(BrepObject brepObject, Layer layer, string objectName)
        {
            // Consider an object already sent if it is in the object map
            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(brepObject.Id))
            {
                // A recorded mesh id means geometry was already sent in this pass, so only a new
                // instance with the material is sent.
                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[brepObject.Id]);
                outputMaterial(getMaterial(brepObject, layer));
                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                outputObjectMeshes(brepObject, layer, objectName);
            }
            // NURBS faces sent earlier in the pass are reinstanced once per recorded id.
            if (DorveLioPlugin.Instance.nurbsInstanceMap.ContainsKey(brepObject.Id))
            {
                foreach (int id in DorveLioPlugin.Instance.nurbsInstanceMap[brepObject.Id])
                {
                    UnsafeNativeMethods.beginNURBSInstance(Encoding.UTF8.GetBytes(objectName));
                    UnsafeNativeMethods.setInstanceId(id);
                    outputMaterial(getMaterial(brepObject, layer));
                    UnsafeNativeMethods.endNURBSInstance();
                }
            }
            else
            {
                // The empty list is registered before outputBrep runs, because outputBrep appends
                // each face id into it.
                DorveLioPlugin.Instance.nurbsInstanceMap[brepObject.Id] = new List<int>();
                outputBrep(brepObject.BrepGeometry, brepObject, layer, objectName);
            }
        }

        /// <summary>
        /// Sends an extrusion as meshes (reusing a recorded id if present) and as trimmed NURBS
        /// faces from its brep form.
        /// </summary>
        private static void outputExtrusion(ExtrusionObject extObj, Layer layer, string objectName)
        {
            // Consider an object already sent if it is in the object map
            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(extObj.Id))
            {
                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[extObj.Id]);
                outputMaterial(getMaterial(extObj, layer));
                UnsafeNativeMethods.endInstanceObject();
            }
            else
            {
                outputObjectMeshes(extObj, layer, objectName);
            }

            Extrusion extrusion = extObj.ExtrusionGeometry;
            // ToBrep is tried first; if it returns null and the extrusion reports a brep form,
            // TryConvertBrep is used.
            Brep brep = extrusion.ToBrep();
            if (brep == null && extrusion.HasBrepForm)
            {
                brep = Brep.TryConvertBrep(extrusion);
            }
            if (brep != null)
            {
                // The NURBS id list is replaced here, so the faces are sent again on every call
                // rather than reinstanced.
                DorveLioPlugin.Instance.nurbsInstanceMap[extObj.Id] = new List<int>();
                outputBrep(brep, extObj, layer, objectName);
            }
        }

        /// <summary>
        /// Every object group is visible and marked as an object; updated groups also ask the
        /// native side to remove objects it no longer receives.
        /// </summary>
        private static GroupFlags GetObjectGroupFlags(bool updated)
        {
            GroupFlags flags = GroupFlags.luxGROUP_VISIBLE | GroupFlags.luxGROUP_OBJECT;
            if (updated)
            {
                flags |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
            }
            return flags;
        }

        /// <summary>
        /// Sends one visible object inside its own group, records a snapshot of it for change
        /// detection, and sends its geometry only when it is new or changed.
        /// </summary>
        public static void outputObject(RhinoObject obj, Layer layer, bool layerUpdated, string instanceName)
        {
            if (!obj.Visible)
            {
                return;
            }

            // The name falls back from object name to the instance definition name to the layer
            // name.
            string objectName = obj.Name;
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = instanceName;
            }
            if (string.IsNullOrEmpty(objectName))
            {
                objectName = layer.Name;
            }

            string guidSuffix = string.Format("({0})", obj.Attributes.ObjectId);
            // The uppercased object id in brackets is appended so each group name is distinct:
            // "Chair" becomes "Chair(" plus the uppercase id plus ")".
            string dorvelioName = string.Format("{0}{1}", objectName, guidSuffix.ToUpper());
            Material material = getMaterial(obj, layer);
            bool updated = layerUpdated;

            // The layer must already be registered in LayerDatas; outputLayer does this before
            // calling here, and instance members use the layer of their reference.
            LayerData layerData = DorveLioPlugin.Instance.LayerDatas[layer.Id];
            ObjectData objectData = new ObjectData();
            objectData.name = objectName;
            objectData.serialNumber = obj.RuntimeSerialNumber;
            objectData.material = material;
            // The snapshot is stored for every visible object, including types the switch below
            // does not send.
            layerData.newObjectDatas[obj.Id] = objectData;

            // A parent-layer update forces the object too; otherwise it counts as updated when
            // first seen or when its snapshot differs from the stored one.
            if (!layerData.objectDatas.ContainsKey(obj.Id))
            {
                updated = true;
            }
            else if (layerData.objectDatas[obj.Id].isUpdated(objectData))
            {
                updated = true;
            }

            switch (obj.ObjectType)
            {
                case ObjectType.InstanceReference:
                    {
                        if (!(obj is InstanceObject iref)) break;
                        // An instance reference opens a group named after its definition and sends
                        // each member object inside it with the parent's layer and update state.
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(iref.InstanceDefinition.Name));

                        int count = iref.InstanceDefinition.ObjectCount;
                        for (int i = 0; i < count; i++)
                        {
                            // Member objects keep the same ids across references, so the second
                            // reference finds them in instanceMap and sends only instances.
                            outputObject(iref.InstanceDefinition.Object(i), layer, layerUpdated, iref.InstanceDefinition.Name);
                        }

                        // The block transform is sent after the members, inside the group, as a
                        // float array in column-major order (rowDominant false).
                        float[] matrix = iref.InstanceXform.ToFloatArray(false);
                        UnsafeNativeMethods.transform(matrix);

                        UnsafeNativeMethods.endGroup();
                        break;
                    }
                case ObjectType.Brep:
                    {
                        if (!(obj is BrepObject brepObject)) break;
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(dorvelioName));
                        // Flags are set even when nothing is sent, so an unchanged object still
                        // gets an empty group without the remove-unused flag.
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            outputBrepObject(brepObject, layer, objectName);
                        }
                        UnsafeNativeMethods.endGroup();
                        break;
                    }
                case ObjectType.Extrusion:
                    {
                        if (!(obj is ExtrusionObject extObj)) break;
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(dorvelioName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            outputExtrusion(extObj, layer, objectName);
                        }
                        UnsafeNativeMethods.endGroup();
                        break;
                    }
                case ObjectType.Mesh:
                    {
                        if (!(obj is MeshObject meshObj)) break;
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(dorvelioName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            // Consider an object already sent if it is in the object map
                            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(meshObj.Id))
                            {
                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[meshObj.Id]);
                                // Mesh objects reuse the material computed above instead of
                                // calling getMaterial again.
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();
                            }
                            else
                            {
                                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(objectName));

                                // A single mesh starts at offset 0 since it is the only mesh in
                                // its triangle object.
                                int offset = 0;
                                outputMesh(meshObj.MeshGeometry, ref offset);

                                int id = 0;
                                UnsafeNativeMethods.endTriangleObject(ref id);

                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(id);
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();

                                DorveLioPlugin.Instance.instanceMap[meshObj.Id] = id;
                            }
                        }
                        UnsafeNativeMethods.endGroup();
                        break;
                    }
                case ObjectType.SubD:
                    {
                        if (!(obj is SubDObject subDObj))
                        {
                            break;
                        }
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(dorvelioName));
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));
                        if (updated)
                        {
                            if (DorveLioPlugin.Instance.instanceMap.ContainsKey(subDObj.Id))
                            {
                                UnsafeNativeMethods.beginInstanceObject(Encoding.UTF8.GetBytes(objectName));
                                UnsafeNativeMethods.setInstanceId(DorveLioPlugin.Instance.instanceMap[subDObj.Id]);
                                outputMaterial(material);
                                UnsafeNativeMethods.endInstanceObject();
                            }
                            else
                            {
                                // SubD objects are sent through their render meshes, like the mesh
                                // part of breps.
                                outputObjectMeshes(subDObj, layer, objectName);
                            }
                        }
                        UnsafeNativeMethods.endGroup();
                        break;
                    }
            }
        }

        /// <summary>
        /// Sends a visible layer as a group containing its objects and child layers, deciding
        /// through LayerDatas whether its contents count as updated.
        /// </summary>
        public static void outputLayer(Layer layer, bool parentUpdated)
        {
            // Deleted or hidden layers and their whole subtree are skipped without being recorded.
            if (layer.IsDeleted || !layer.IsVisible)
            {
                return;
            }

            bool layerUpdated = parentUpdated;
            // A layer seen for the first time gets a new LayerData and is always treated as
            // updated.
            if (!DorveLioPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
            {
                LayerData layerData = new LayerData();
                DorveLioPlugin.Instance.LayerDatas[layer.Id] = layerData;
                layerUpdated = true;

                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;
            }
            else
            {
                LayerData layerData = DorveLioPlugin.Instance.LayerDatas[layer.Id];
                // A changed parent, a change from hidden to visible, or a rename marks the layer
                // as updated.
                if (layerData.parentId != layer.ParentLayerId)
                {
                    layerUpdated = true;
                }
                if (!layerData.visibility && layerData.visibility != layer.IsVisible)
                {
                    layerUpdated = true;
                }
                if (layerData.name != layer.Name)
                {
                    layerUpdated = true;
                }

                // Current values are staged in the new* fields; the stored fields compared above
                // stay unchanged here.
                layerData.newParentId = layer.ParentLayerId;
                layerData.newVisibility = layer.IsVisible;
                layerData.newName = layer.Name;
            }

            if (!layer.IsVisible)
            {
                return;
            }

            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(layer.Name));
            // Layer groups are visible and ask the native side to drop objects not re-sent in this
            // group.
            UnsafeNativeMethods.setFlags((int)GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS | (int)GroupFlags.luxGROUP_VISIBLE);

            var layerObjects = RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);
            foreach (var obj in layerObjects)
            {
                // Top-level layer objects pass an empty instance name, so their name falls back
                // from object name straight to layer name.
                outputObject(obj, layer, layerUpdated, "");
            }

            if (layer.GetChildren() != null)
            {
                foreach (var child in layer.GetChildren())
                {
                    // The layer's update state is passed down, so an updated parent forces all
                    // descendants to be treated as updated.
                    outputLayer(child, layerUpdated);
                }
            }
            UnsafeNativeMethods.endGroup();

            // update() runs only after every object and child layer of this layer has been output.
            DorveLioPlugin.Instance.LayerDatas[layer.Id].update();
        }

        /// <summary>
        /// Sends one camera per view, taken from its active viewport and keyed by viewport name.
        /// </summary>
        public static void outputViews(Rhino.DocObjects.Tables.ViewTable views)
        {
            foreach (var view in views)
            {
                Rhino.Display.RhinoViewport activeVp = view.ActiveViewport;

                if (cameraNames.Contains(activeVp.Name))
                {
                    continue;
                }
                cameraNames.Add(activeVp.Name);

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(activeVp.Name));

                Rhino.Geometry.Point3d cameraLocation = activeVp.CameraLocation;
                Rhino.Geometry.Vector3d cameraDirection = activeVp.CameraDirection;
                // The direction is unitized before sending; the up vector is sent as Rhino returns
                // it.
                cameraDirection.Unitize();
                Rhino.Geometry.Vector3d cameraUp = activeVp.CameraUp;

                double fov = 0.0;
                double aspect = activeVp.FrustumAspect;

                activeVp.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far);

                // Field of view in degrees is 2·atan(x) with x = 12 / lens length, scaled by
                // aspect when the frustum is wide: a 50 mm lens at aspect 1.5 gives atan(0.36) ≈
                // 0.345 rad, about 39.6°; at aspect below 1 the aspect is ignored, giving about
                // 27.0°.
                if (aspect < 1.0)
                {
                    fov = Math.Atan((12.0 / activeVp.Camera35mmLensLength)) / Math.PI * 360.0;
                }
                else
                {
                    fov = Math.Atan(aspect * (12.0 / activeVp.Camera35mmLensLength)) / Math.PI * 360.0;
                }

                // Parallel views send the frustum window and a zero field of view; perspective
                // views send only the computed angle.
                if (activeVp.IsParallelProjection)
                {
                    UnsafeNativeMethods.setWindow(left, right, bottom, top);
                    UnsafeNativeMethods.setFov(0.0);
                }
                else
                {
                    UnsafeNativeMethods.setFov(fov);
                }

                UnsafeNativeMethods.setLocation(cameraLocation.X, cameraLocation.Y, cameraLocation.Z);
                UnsafeNativeMethods.setDirection(cameraDirection.X, cameraDirection.Y, cameraDirection.Z);
                UnsafeNativeMethods.setUp(cameraUp.X, cameraUp.Y, cameraUp.Z);
                // Projection type is sent last, after location, direction and up, before the
                // camera is closed.
                UnsafeNativeMethods.setProjection(activeVp.IsParallelProjection);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Sends named views as cameras using the same field of view and projection rules as the
        /// viewports, keyed by the named view's name.
        /// </summary>
        public static void outputNamedViews(Rhino.DocObjects.Tables.NamedViewTable namedViews)
        {
            foreach (var namedView in namedViews)
            {
                Rhino.DocObjects.ViewportInfo activeVp = namedView.Viewport;
                // A named view whose name matches a viewport already sent, or an earlier named
                // view, is skipped.
                if (cameraNames.Contains(namedView.Name))
                {
                    continue;
                }
                cameraNames.Add(namedView.Name);

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(namedView.Name));

                Point3d cameraLocation = activeVp.CameraLocation;
                Vector3d cameraDirection = activeVp.CameraDirection;
                cameraDirection.Unitize();
                Vector3d cameraUp = activeVp.CameraUp;
                    
                double fov = 0.0;
                double aspect = activeVp.FrustumAspect;

                activeVp.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far);

                if (aspect < 1.0)
                {
                    fov = Math.Atan((12.0 / activeVp.Camera35mmLensLength)) / Math.PI * 360.0;
                }
                else
                {
                    fov = Math.Atan(aspect * (12.0 / activeVp.Camera35mmLensLength)) / Math.PI * 360.0;
                }

                if (activeVp.IsParallelProjection)
                {
                    UnsafeNativeMethods.setWindow(left, right, bottom, top);
                    UnsafeNativeMethods.setFov(0.0);
                }
                else
                {
                    UnsafeNativeMethods.setFov(fov);
                }
                UnsafeNativeMethods.setLocation(cameraLocation.X, cameraLocation.Y, cameraLocation.Z);
                UnsafeNativeMethods.setDirection(cameraDirection.X, cameraDirection.Y, cameraDirection.Z);
                UnsafeNativeMethods.setUp(cameraUp.X, cameraUp.Y, cameraUp.Z);
                UnsafeNativeMethods.setProjection(activeVp.IsParallelProjection);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Sends a full pass over the document: cameras, then one document group holding the root
        /// layers, then clears the per-pass caches.
        /// </summary>
        public static void outputDocument(RhinoDoc doc)
        {
            string docName = "Untitled.3dm";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                docName = doc.Name;
            }
            // A name ending in "3dm" loses its last four characters, so "House.3dm" becomes
            // "House".
            if (docName.EndsWith("3dm"))
            {
                docName = docName.Remove(docName.Length - 4);
            }

            // Cameras are sent before any group is opened, so they sit outside the document group.
            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);

            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(docName));
            UnsafeNativeMethods.setFlags((int)GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS);

            List<Layer> rootLayers = new List<Layer>();
            // Root layers are those with an empty parent id; children are reached through
            // recursion in outputLayer.
            foreach (Layer layer in doc.Layers)
            {
                if (layer.ParentLayerId == Guid.Empty)
                {
                    rootLayers.Add(layer);
                }
            }
            foreach (Layer rootLayer in rootLayers)
            {
                // Root layers start with parentUpdated false, so updates come only from their own
                // change detection.
                outputLayer(rootLayer, false);
            }

            UnsafeNativeMethods.endGroup();

            // Clear any stored information
            cameraNames.Clear();
            // Clearing the id maps limits geometry reuse to one pass; LayerDatas is kept so the
            // next pass can detect changes.
            DorveLioPlugin.Instance.instanceMap.Clear();
            DorveLioPlugin.Instance.nurbsInstanceMap.Clear();
        }
    }
}
