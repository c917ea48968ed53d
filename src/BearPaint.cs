/*
 * Loads images embedded in the assembly as the Berserker armour's paint layers, keeping them by
 * name, and builds from them the paw print's material and, for each paint shell mesh, a copy of
 * that mesh cut down to the front of the chest and given new uv. Get, PawMaterial and DecalMesh
 * each cache what they build, and Get and DecalMesh also cache a failure as null so it is not
 * tried again. Errors are logged as warnings, and the methods return null for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BodyReplacer
{
    // Paint layers for the Berserker armour, loaded from the mod's embedded images, and the paw print
    // decal drawn over the chest.
    internal static class BearPaint
    {
        /// <summary>
        /// Names of the two armour items and the layer images; Get puts "BodyReplacer.Resources."
        /// in front of a layer name to find it.
        /// </summary>
        internal const string Chest = "ArmorBerserkerChest";
        internal const string Legs = "ArmorBerserkerLegs";
        internal const string ChestLayer = "bear_chest";
        internal const string LegsLayer = "bear_legs";
        internal const string PawLayer = "bear_paw";

        /// <summary>
        /// Decal area in mesh space, x from -0.22 to 0.22 and y from 1.16 to 1.52, which DecalUV
        /// maps onto 0 to 1.
        /// </summary>
        private static readonly Rect DecalRect = new Rect(-0.22f, 1.16f, 0.44f, 0.36f);
        /// <summary>
        /// Position of the upright wrapping axis in x and z, and the factor the angle around it is
        /// scaled by.
        /// </summary>
        private const float AxisX = 0.06f;
        private const float AxisZ = -0.085f;
        private const float AxisR = 0.2f;
        /// <summary>
        /// A null value marks an image that failed to load.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();
        private static Material paw;
        /// <summary>
        /// Keyed by shell mesh; a null value marks a failed build.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> decals = new Dictionary<Mesh, Mesh>();

        private static readonly MethodInfo LoadImage = AccessTools.Method(AccessTools.TypeByName("UnityEngine.ImageConversion"), "LoadImage",
            new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        // Wrapped round an upright axis, mirrored left and right of the middle.
        private static Vector2 DecalUV(Vector3 p)
        {
            // At (0.06, 1.34, 0.1) Atan2(0, 0.185) is 0, so angle is 0.06, u = 0.5 + 0.06 / 0.44 ≈
            // 0.636 and v = (1.34 - 1.16) / 0.36 = 0.5; at x = -0.06 u mirrors to about 0.364.
            float side = p.x < 0 ? -1 : 1;
            float angle = AxisX + AxisR * Mathf.Atan2(Mathf.Abs(p.x) - AxisX, p.z - AxisZ);
            return new Vector2(0.5f + side * angle / DecalRect.width, (p.y - DecalRect.y) / DecalRect.height);
        }

        private static bool DecalVertex(Vector3 p, Vector3 n)
        {
            // The front of the chest only.
            return n.z > -0.3f && p.y > 1.18f && p.y < 1.50f && Mathf.Abs(p.x) < 0.25f;
        }

        internal static Texture2D Get(string name)
        {
            // A cached null is returned as it is, but a texture Unity has since destroyed fails
            // the second test and is loaded again.
            if (loaded.TryGetValue(name, out Texture2D t) && ((object)t == null || t))
            {
                return t;
            }

            Texture2D loadedTex = null;
            try
            {
                using (Stream stream = typeof(BearPaint).Assembly.GetManifestResourceStream("BodyReplacer.Resources." + name))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("not embedded");
                    }
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // A 2 by 2 start with mipmaps; LoadImage gives it the image's own size.
                        loadedTex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "zalrotro_" + name };
                        if (!(bool)LoadImage.Invoke(null, new object[] { loadedTex, memory.ToArray(), false }))
                        {
                            throw new InvalidOperationException("not a PNG");
                        }
                        loadedTex.filterMode = FilterMode.Trilinear;
                        loadedTex.wrapMode = TextureWrapMode.Clamp;
                        loadedTex.anisoLevel = 4;
                        // Mipmaps are built first, then the texture is compressed and uploaded
                        // with its CPU copy released, so it can no longer be read.
                        loadedTex.Apply(true, false);
                        loadedTex.Compress(true);
                        loadedTex.Apply(false, true);
                    }
                }
            }
            catch (Exception e)
            {
                BodyReplacerMod.Log.LogWarning("Bear paint " + name + ": " + e.Message + "; vanilla's paint is drawn instead.");
                // A texture left half loaded is destroyed before null is cached.
                if (loadedTex)
                {
                    UnityEngine.Object.Destroy(loadedTex);
                }
                loadedTex = null;
            }

            loaded[name] = loadedTex;
            return loadedTex;
        }

        // The paw print's material, drawn after the paint layers. Built once.
        internal static Material PawMaterial()
        {
            // Unlike Get, a failure here is not cached, so each call tries again until the image
            // and the shader both exist.
            if (paw)
            {
                return paw;
            }
            Texture2D print = Get(PawLayer);
            if (!print || !ArmorAssets.PaintShader)
            {
                return null;
            }
            paw = new Material(ArmorAssets.PaintShader) { name = "zalrotro_armor_paint_bear_paw", renderQueue = ZalrotroTattoos.PaintQueue };
            paw.SetTexture("_MainTex", print);
            paw.SetTexture("_CoverMask", Texture2D.whiteTexture);
            return paw;
        }

        internal static Mesh DecalMesh(Mesh shell)
        {
            if (decals.TryGetValue(shell, out Mesh mesh))
            {
                return mesh;
            }

            Mesh built = null;
            try
            {
                // The vertices, normals and triangles are read below, which needs a readable mesh.
                if (!shell.isReadable)
                {
                    throw new InvalidOperationException("the paint shell is not readable");
                }
                // Vertex for vertex with its shell, so that its bones can be taken over as they are;
                // only the part of it that is drawn, and the uv, are changed.
                Vector3[] source = shell.vertices;
                Vector3[] normals = shell.normals;
                int[] triangles = shell.triangles;

                Vector2[] uv = new Vector2[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    uv[i] = DecalUV(source[i]);
                }

                List<int> indices = new List<int>(triangles.Length / 8);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    // A triangle is kept only when all three of its vertices pass.
                    if (DecalVertex(source[triangles[i]], normals[triangles[i]]) &&
                        DecalVertex(source[triangles[i + 1]], normals[triangles[i + 1]]) &&
                        DecalVertex(source[triangles[i + 2]], normals[triangles[i + 2]]))
                    {
                        indices.Add(triangles[i]); indices.Add(triangles[i + 1]); indices.Add(triangles[i + 2]);
                    }
                }

                // The copy keeps the shell's vertices, weights and bones; only its uv and a single
                // submesh of the kept triangles replace the shell's.
                built = UnityEngine.Object.Instantiate(shell);
                built.name = "zalrotro_bear_paw_decal";
                built.uv = uv;
                built.subMeshCount = 1;
                built.SetTriangles(indices, 0);
                built.UploadMeshData(true);
            }
            catch (Exception e)
            {
                BodyReplacerMod.Log.LogWarning("Bear paw decal not built: " + e.Message);
                if (built)
                {
                    UnityEngine.Object.Destroy(built);
                }
                built = null;
            }

            // Stored even when null, so a failed shell is not tried again.
            decals[shell] = built;
            return built;
        }
    }
}
