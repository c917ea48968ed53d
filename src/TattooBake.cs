/*
 * Bakes the chosen tattoos into a square RGBA texture laid out over a body mesh's UV atlas. Bake
 * pre-tints the buffer, then has Rasterize walk each triangle whose parts Wanted accepts. Each
 * covered texel centre's model-space position goes to Locate, which picks a tattoo area and flat
 * coordinates that TattooDesigns turns into ink coverage. Coverage is also recorded in a shared
 * bool mask, which Dilate later uses to spread covered texels outward by a few texels.
 */
using System;

namespace BodyReplacer
{
    internal static class TattooBake
    {
        /// <summary>
        /// Number of dilation passes. Each pass grows the covered region by one texel, so edges are
        /// padded three texels out.
        /// </summary>
        private const int Dilation = 3;

        public static byte[] Bake(TattooGeometry g, TattooChoice choice, int size)
        {
            // Four bytes per texel, all zero at first, so alpha is zero everywhere until ink is
            // written.
            byte[] rgba = new byte[size * size * 4];

            // Tints every texel's RGB with the ink of the first area that has a design, leaving
            // alpha at zero, so filtering into uncovered texels fades to that colour. With no
            // design chosen, the buffer stays all zero.
            for (int i = 0; i < TattooDesigns.AreaCount; i++)
            {
                if (choice.Designs[i] > 0)
                {
                    var paper = TattooDesigns.Inks[choice.Inks[i]];
                    for (int i4 = 0; i4 < rgba.Length; i4 += 4)
                    {
                        rgba[i4] = paper.R;
                        rgba[i4 + 1] = paper.G;
                        rgba[i4 + 2] = paper.B;
                    }

                    break;
                }
            }

            // Marks every texel a wanted triangle covers, even where Locate rejects the point or
            // the area isn't chosen. Dilate treats all of these as sources.
            bool[] inside = new bool[size * size];

            Rasterize(g, size, size, part => Wanted(g, choice, part), (texel, part, p, px) =>
            {
                inside[texel] = true;
                if (!Locate(g, part, p, px, out TattooArea area, out TattooSample s) ||
                    !choice.Has(area)) return;

                float ink = TattooDesigns.Ink(area, choice.Designs[(int)area], s, g) *
                            TattooDesigns.Opacity;
                int i4 = texel * 4;
                var def = TattooDesigns.Inks[choice.Inks[(int)area]];
                rgba[i4] = def.R;
                rgba[i4 + 1] = def.G;
                rgba[i4 + 2] = def.B;
                // Keeping the larger alpha means overlapping triangles or repeat visits along
                // shared edges never lower coverage already written, while RGB is simply
                // overwritten by the latest area's ink.
                byte a = (byte)Math.Round(ink * 255f);
                if (a > rgba[i4 + 3]) rgba[i4 + 3] = a;
            });

            // Dilate the coloured texels outward so the bilinear filter never
            // blends transparent black into the design's edge.
            Dilate(rgba, inside, size);
            return rgba;
        }

        /// <summary>
        /// Callback for one covered texel: its row-major index, the part of the vertex with the
        /// largest weight, the interpolated model-space point, and the texel's side length in model
        /// units.
        /// </summary>
        internal delegate void Texel(int texel, TattooGeometry.Part part, V3 p, float px);

        /// <summary>Rasterises the chosen parts' triangles into the atlas, handing every
        /// covered texel its model-space position and one texel's footprint.</summary>
        internal static void Rasterize(TattooGeometry g, int width, int height,
            Func<TattooGeometry.Part, bool> wanted, Texel visit)
        {
            int[] tris = g.Triangles;
            float[] uv = g.UV;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int i = tris[t], j = tris[t + 1], k = tris[t + 2];
                // Skipped only when all three vertices belong to unwanted parts; a triangle
                // straddling a wanted part is still drawn.
                if (!wanted(g.Parts[i]) && !wanted(g.Parts[j]) && !wanted(g.Parts[k])) continue;

                float ax = uv[i * 2] * width, ay = uv[i * 2 + 1] * height;
                float bx = uv[j * 2] * width, by = uv[j * 2 + 1] * height;
                float cx = uv[k * 2] * width, cy = uv[k * 2 + 1] * height;
                // Twice the signed triangle area in texel units. Dividing by it below gives
                // correct barycentric weights for either winding, and near-zero triangles are
                // dropped so nothing divides by almost zero.
                float area2 = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                if (Math.Abs(area2) < 1e-8f) continue;

                V3 pa = g.Positions[i], pb = g.Positions[j], pc = g.Positions[k];
                // The cross product's length is twice the model-space area, so the ratio is model
                // area per texel. For example, a cross length of 0.0004 over an area2 of 100 gives
                // 4e-6, and px is 0.002 model units per texel side.
                float areaPerTexel = (V3.Cross(pb - pa, pc - pa).Length) / Math.Abs(area2);
                float px = (float)Math.Sqrt(areaPerTexel);

                // Bounding box in texel indices, clamped to the atlas so UVs outside 0..1 stay
                // within the buffer.
                int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
                int maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
                int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
                int maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
                float inv = 1f / area2;
                for (int y = minY; y <= maxY; y++)
                {
                    float py = y + 0.5f;
                    for (int x = minX; x <= maxX; x++)
                    {
                        float qx = x + 0.5f;
                        // Barycentric weights of the texel centre for vertices a and b. The small
                        // negative tolerance admits centres lying exactly on an edge, so texels on
                        // a shared edge may be visited by both triangles.
                        float w0 = ((bx - qx) * (cy - py) - (cx - qx) * (by - py)) * inv;
                        float w1 = ((cx - qx) * (ay - py) - (ax - qx) * (cy - py)) * inv;
                        float w2 = 1f - w0 - w1;
                        if (w0 < -1e-5f || w1 < -1e-5f || w2 < -1e-5f) continue;

                        V3 p = pa * w0 + pb * w1 + pc * w2;
                        // Takes the part of the vertex with the largest weight, with ties going to
                        // a, then b.
                        TattooGeometry.Part part = w0 >= w1 && w0 >= w2 ? g.Parts[i]
                            : (w1 >= w2 ? g.Parts[j] : g.Parts[k]);
                        visit(y * width + x, part, p, px);
                    }
                }
            }
        }

        /// <summary>
        /// Head parts count only in head geometry with Face chosen, and torso and neck only in body
        /// geometry with Chest or Back chosen. Limb parts depend only on the choice.
        /// </summary>
        private static bool Wanted(TattooGeometry g, TattooChoice choice,
            TattooGeometry.Part part)
        {
            switch (part)
            {
                case TattooGeometry.Part.Head:
                case TattooGeometry.Part.Jaw:
                    return g.IsHead && choice.Has(TattooArea.Face);
                case TattooGeometry.Part.Torso:
                case TattooGeometry.Part.Neck:
                    return !g.IsHead && (choice.Has(TattooArea.Chest) ||
                                         choice.Has(TattooArea.Back));
                case TattooGeometry.Part.UpperArm:
                case TattooGeometry.Part.LowerArm:
                    return choice.Has(TattooArea.Arms);
                case TattooGeometry.Part.Thigh:
                case TattooGeometry.Part.Calf:
                    return choice.Has(TattooArea.Legs);
                default:
                    return false;
            }
        }

        /// <summary>Reduces a template point to the flat coordinates <see cref="TattooDesigns"/>
        /// draws over, measured from that area's own origin. <paramref name="p"/>
        /// is model space; <paramref name="px"/> is the texel footprint in the same units.</summary>
        internal static bool Locate(TattooGeometry g, TattooGeometry.Part part, V3 p, float px,
            out TattooArea area, out TattooSample sample)
        {
            sample = default;
            area = TattooArea.Face;
            switch (part)
            {
                case TattooGeometry.Part.Head:
                case TattooGeometry.Part.Jaw:
                    // Only points at least 0.01 beyond HeadZ get face ink; the rest of the head is
                    // rejected.
                    if (!g.IsHead || p.Z < g.HeadZ + 0.01f) return false;
                    area = TattooArea.Face;
                    // All three values are divided by FaceUnit, so the footprint stays in the same
                    // units as the coordinates, which are measured from the eye line.
                    sample = new TattooSample
                    {
                        X = p.X / g.FaceUnit,
                        Y = (p.Y - g.EyeY) / g.FaceUnit,
                        Px = px / g.FaceUnit,
                    };
                    return true;
                case TattooGeometry.Part.Torso:
                case TattooGeometry.Part.Neck:
                    {
                        if (g.IsHead) return false;
                        // Chest or back by which side of the spine the point sits.
                        if (p.Z >= g.SpineZ(p.Y))
                        {
                            area = TattooArea.Chest;
                            sample = new TattooSample { X = p.X, Y = p.Y - g.ChestY };
                        }
                        else
                        {
                            area = TattooArea.Back;
                            // X is negated on the back, mirroring the design relative to the
                            // chest.
                            sample = new TattooSample { X = -p.X, Y = p.Y - g.BackY };
                        }
                        sample.Px = px;
                        return true;
                    }
                case TattooGeometry.Part.UpperArm:
                case TattooGeometry.Part.LowerArm:
                case TattooGeometry.Part.Thigh:
                case TattooGeometry.Part.Calf:
                    {
                        bool arms = part == TattooGeometry.Part.UpperArm ||
                                    part == TattooGeometry.Part.LowerArm;
                        TattooGeometry.Limb limb = arms ? g.Arm : g.Leg;
                        // Geometry without that limb yields no area.
                        if (limb == null) return false;
                        area = arms ? TattooArea.Arms : TattooArea.Legs;
                        limb.Locate(p.Mirrored, out float along, out float circ);
                        // Limb designs are drawn with X running around the limb and Y along it.
                        sample = new TattooSample { X = circ, Y = along, Px = px };
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>Replaces empty texels with their covered neighbour, a few passes out.</summary>
        private static void Dilate(byte[] rgba, bool[] inside, int size)
        {
            // The mask starts as a copy of the rasterised coverage, so the caller's array is left
            // untouched.
            bool[] known = (bool[])inside.Clone();
            for (int pass = 0; pass < Dilation; pass++)
            {
                // Each pass reads only the previous pass's mask, so texels filled in this pass
                // don't feed others in the same pass, and growth is exactly one texel per pass.
                bool[] next = (bool[])known.Clone();
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        int i = y * size + x;
                        if (known[i]) continue;
                        int from = -1;
                        // Neighbours are tried left, right, above, then below; the first known one
                        // wins.
                        if (x > 0 && known[i - 1]) from = i - 1;
                        else if (x + 1 < size && known[i + 1]) from = i + 1;
                        else if (y > 0 && known[i - size]) from = i - size;
                        else if (y + 1 < size && known[i + size]) from = i + size;
                        if (from < 0) continue;
                        // Copies all four bytes, alpha included, so the padding carries the
                        // neighbour's coverage as well as its colour.
                        Buffer.BlockCopy(rgba, from * 4, rgba, i * 4, 4);
                        next[i] = true;
                    }
                }

                // Texels still unknown after the last pass keep their pre-tinted colour with zero
                // alpha.
                known = next;
            }
        }
    }
}
