/*
 * Works out how much ink, from 0 to 1, a tattoo design puts at one sample point on one body area.
 * Ink checks the 1-based design number against the area's row of Names, then passes the point to
 * Face, Chest, Back or Limb. Each design is built from distances to lines, circles, polygons, lens
 * shapes and rune glyphs. Stroke and Fill turn those distances into edges that are smoothed over
 * one sample size px. The tables of feathers, tree segments, outlines and glyphs are filled once
 * when the type is first used.
 */
using System;

namespace BodyReplacer
{
    internal static class TattooDesigns
    {
        /// <summary>
        /// Matches the number of rows in Names and AreaNames.
        /// </summary>
        public const int AreaCount = 5;
        public const float Opacity = 0.7f;
        /// <summary>
        /// Control points of the quadratic curve that WingEdge traces, from the wing root (P0) to
        /// its tip (P2). They lie on the +x side only, because Wings is always given |x|. They are
        /// constants, so MakeFeathers can read them while the static fields are still being set up.
        /// </summary>
        private const float WingP0x = 0.022f;
        private const float WingP0y = 0.045f;
        private const float WingP1x = 0.09f;
        private const float WingP1y = 0.13f;
        private const float WingP2x = 0.17f;
        private const float WingP2y = 0.075f;

        /// <summary>
        /// Kept in the same order as the rows of Names.
        /// </summary>
        public static readonly string[] AreaNames = { "Face", "Chest", "Back", "Arms", "Legs" };

        /// <summary>
        /// One row per area, indexed by (int)area. Design d is named by Names[area][d - 1]. The
        /// length of a row bounds the designs that Ink accepts, so each row has to stay in step
        /// with its switch. Legs lists 8 names, so design 9, the sword in Limb, is only ever
        /// reached for arms.
        /// </summary>
        public static readonly string[][] Names = new string[][]
        {
            new string[] { "Brow Runes", "Brow Valknut", "Skald's Chin", "Berserker Stripes", "Woad Band",
                "Cheek Knots", "Brow Helm of Awe", "Chin Bindrune", "Cheek Triskelions" },
            new string[] { "Valknut", "Vegvisir", "Triquetra", "Sun Wheel", "Knotwork Collar", "Triskelion",
                "Horns of Odin", "Helm of Awe", "Crossed Swords", "Rune Seal" },
            new string[] { "Yggdrasil", "Valkyrie Wings", "Spine Runes", "Vegvisir", "Valknut", "Rune Seal",
                "Winged Valknut", "Shield and Axes", "Serpent Ring", "Horns of Odin", "Helm of Awe" },
            new string[] { "Rune Band", "Knotwork Band", "Wolf's Teeth Cuff", "Serpent Coil",
                "Warrior Sleeve", "Shoulder Triskelion", "Shoulder Helm of Awe", "Forearm Bindrune", "Forearm Sword" },
            new string[] { "Rune Band", "Knotwork Band", "Wolf's Teeth Band", "Serpent Coil",
                "Warrior Sleeve", "Thigh Triskelion", "Thigh Helm of Awe", "Calf Bindrune" },
        };

        // Shades a warrior could have mixed into greasepaint, as displayed RGB.
        public static readonly InkDef[] Inks = new InkDef[]
        {
            new InkDef { Name = "Soot Black", R = 24, G = 25, B = 30 },
            new InkDef { Name = "Woad Blue", R = 36, G = 60, B = 112 },
            new InkDef { Name = "Blood Red", R = 118, G = 22, B = 24 },
            new InkDef { Name = "Ochre", R = 162, G = 112, B = 42 },
            new InkDef { Name = "Moss Green", R = 44, G = 84, B = 50 },
            new InkDef { Name = "Ash Grey", R = 92, G = 96, B = 104 },
            new InkDef { Name = "Bone White", R = 226, G = 220, B = 204 },
        };

        /// <summary>
        /// Indices into Runes for the four glyphs that Face design 1 draws across the brow, taken
        /// left to right.
        /// </summary>
        private static readonly int[] Odin = { 21, 20, 10, 9 };

        /// <summary>
        /// One ink colour, with each channel a byte from 0 to 255.
        /// </summary>
        internal sealed class InkDef
        {
            public byte R, G, B;
            public string Name = "";
        }

        /// <summary>
        /// One wing feather: its root (Ax, Ay), its tip (Bx, By), and Half, the half-width of its
        /// lens shape at the middle, which is passed to LensDistance.
        /// </summary>
        private sealed class Feather
        {
            public float Ax, Ay, Bx, By, Half;
        }

        /// <summary>
        /// Two rows of feathers that Wings draws in order, with the second row lying over the
        /// first. The first row has 10 long, narrow feathers: length 0.06 + 0.10u and Half = 0.13 ×
        /// length. The second has 8 short feathers: length 0.03 + 0.012u and Half = 0.20 × length.
        /// </summary>
        private static readonly Feather[][] WingRows = new Feather[][]
        {
            MakeFeathers(10, 0.06f, 0.10f, 0.13f),
            MakeFeathers(8, 0.03f, 0.012f, 0.20f),
        };

        /// <summary>
        /// Half the blade outline as x,y pairs, with the first point repeated at the end to close
        /// it. SwordDistance passes |around|, so the shape is mirrored across x = 0. The tip is at
        /// along = 1 and the base at -0.51.
        /// </summary>
        private static readonly float[] Blade = { 0f, -0.51f, 0.075f, -0.51f, 0.06f, 0.78f, 0f, 1f, 0f, -0.51f };
        /// <summary>
        /// Closed outline of an axe head as x,y pairs, with the first point repeated at the end.
        /// ShieldAxes fills it near the top of each haft, between y of about 0.58 and 1.02.
        /// </summary>
        private static readonly float[] AxeHead = { -0.03f, 0.95f, 0.14f, 0.93f, 0.30f, 1.02f, 0.36f, 0.92f, 0.37f, 0.76f, 0.30f, 0.58f, 0.18f, 0.66f, 0.06f, 0.74f, -0.03f, 0.75f, -0.03f, 0.95f };

        /// <summary>
        /// Rune indices that Bindrune stacks down its stem, one per step, repeating every 8 steps.
        /// </summary>
        private static readonly int[] BindruneRunes = { 14, 3, 2, 12, 0, 4, 15, 7 };

        /// <summary>
        /// Flat array with five floats per segment: x0, y0, x1, y1 and full width.
        /// </summary>
        private static readonly float[] TreeSegments = MakeTree();

        /// <summary>
        /// One glyph per entry. Each glyph is a list of polylines given as x,y pairs, in a box
        /// about 0 to 0.6 wide and 0 to 1 tall. There are 22 glyphs. Odin, BindruneRunes, the back
        /// spine, RuneSeal and the rune bands all pick glyphs by index, so reordering the list
        /// changes every design that uses them.
        /// </summary>
        private static readonly float[][][] Runes = new float[][][]
        {
            new float[][]
            {
                new float[]{0,0,0,1},      new float[]{0,.45f,.5f,.75f},   new float[]{0,.72f,.5f,1},
            },
            new float[][] { new float[]{0,0,0,1,.5f,.66f,.5f,0} },
            new float[][]
            {
                new float[]{0,0,0,1},      new float[]{0,.72f,.42f,.5f,0,.28f},
            },
            new float[][]
            {
                new float[]{0,0,0,1},      new float[]{0,1,.45f,.74f},      new float[]{0,.72f,.45f,.46f},
            },
            new float[][] { new float[]{0,0,0,1,.42f,.78f,0,.54f,.48f,0} },
            new float[][] { new float[]{.45f,1,.05f,.5f,.45f,0} },
            new float[][] { new float[]{0,0,.6f,1},      new float[]{0,1,.6f,0} },
            new float[][] { new float[]{0,0,0,1,.42f,.8f,0,.6f} },
            new float[][]
            {
                new float[]{0,0,0,1},          new float[]{.5f,0,.5f,1},      new float[]{0,.62f,.5f,.38f},
            },
            new float[][] { new float[]{.25f,0,.25f,1},    new float[]{0,.66f,.5f,.34f} },
            new float[][] { new float[]{.25f,0,.25f,1} },
            new float[][] { new float[]{0,.2f,.25f,0,.25f,1,.5f,.8f} },
            new float[][]
            {
                new float[]{.30f,0,.30f,1},    new float[]{.30f,.55f,0,.9f},  new float[]{.30f,.55f,.6f,.9f},
            },
            new float[][] { new float[]{.5f,1,.10f,.66f,.5f,.34f,.1f,0} },
            new float[][] { new float[]{.30f,0,.30f,1},    new float[]{0,.7f,.3f,1,.6f,.7f} },
            new float[][] { new float[]{0f,0,0,1,.45f,.75f,0,.5f,.45f,.25f,0,0} },
            new float[][] { new float[]{0,0,0,1,.3f,.7f,.6f,1,.6f,0} },
            new float[][]
            {
                new float[]{0,0,0,1},          new float[]{.6f,0,.6f,1},      new float[]{0,1,.6f,.55f},
                new float[] { .6f, 1, 0, .55f },
            },
            new float[][] { new float[]{0,0,0,1,.45f,.7f} },
            new float[][] { new float[]{.3f,.2f,.6f,.5f,.3f,.8f,0,.5f,.3f,.2f} },
            new float[][]
            {
                new float[]{0,0,0,1},          new float[]{.6f,0,.6f,1},      new float[]{0,1,.6f,0,.6f,1,0,0},
            },
            new float[][]
            {
                new float[]{.05f,.72f,.3f,1,.55f,.72f},
                new float[]{.05f,.72f,.6f,0},
                new float[]{.55f,.72f,0,0},
            },
        };

        /// <summary>
        /// Places count feathers at the midpoints of equal steps along WingEdge. Their angle swings
        /// from -92° at the root to -34° at the tip, and their length grows in a straight line with
        /// u. Example for count 10 and i = 0: u = 0.05, theta = -89.1°, length = 0.06 + 0.10 × 0.05
        /// = 0.065, and Half = 0.065 × 0.13 ≈ 0.0085.
        /// </summary>
        private static Feather[] MakeFeathers(int count, float length, float growth, float width)
        {
            Feather[] feathers = new Feather[count];
            for (int i = 0; i < count; i++)
            {
                // Using (i + 0.5) puts each feather in the middle of its step, so neither end of
                // the curve gets a feather exactly at s = 0 or s = 1.
                float u = (i + 0.5f) / count;
                WingEdge(u, out float x, out float y);
                double theta = (-92 + 58 * u) * Math.PI / 180;
                float feather = length + growth * u;
                feathers[i] = new Feather
                {
                    Ax = x,
                    Ay = y,
                    Bx = x + feather * (float)Math.Cos(theta),
                    By = y + feather * (float)Math.Sin(theta),
                    Half = feather * width,
                };
            }
            return feathers;
        }

        /// <summary>
        /// (int)area must pick a row of Names; any other value throws.
        /// </summary>
        public static int DesignCount(TattooArea area)
        {
            return Names[(int)area].Length;
        }

        public static float Ink(TattooArea area, int design, in TattooSample s, TattooGeometry g)
        {
            // Design 0 or any number past the end of the row gives no ink. Every switch below can
            // therefore assume the number is valid.
            if (design <= 0 || design > DesignCount(area)) return 0;
            // Stroke and Fill divide by px, so a zero or negative sample size is raised to 1e-6.
            // That only makes the edges very sharp.
            float px = Math.Max(s.Px, 1e-6f);
            switch (area)
            {
                case TattooArea.Face: return Face(design, s.X, s.Y, px);
                case TattooArea.Chest: return Chest(design, s.X, s.Y, px, g);
                case TattooArea.Back: return Back(design, s.X, s.Y, px, g);
                // Limb designs need the arm or leg geometry; if it is missing, the result is 0 for
                // every design.
                case TattooArea.Arms: return g.Arm != null ? Limb(design, s.X, s.Y, px, g.Arm, true) : 0f;
                case TattooArea.Legs: return g.Leg != null ? Limb(design, s.X, s.Y, px, g.Leg, false) : 0f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Face coordinates are symmetric about x = 0, and ax folds the mirrored designs onto one
        /// side. The brow designs (1, 2, 7) sit at positive y, and the chin designs (3, 8) sit
        /// below y = -2.
        /// </summary>
        private static float Face(int design, float x, float y, float px)
        {
            float ax = Math.Abs(x);
            switch (design)
            {
                case 1:
                {
                    // The box test returns early outside the area the brow line and runes can
                    // cover. The brow is a line at y = 0.92 with half-width 0.025. Multiplying by
                    // Stroke(ax, 1.25) fades the line out past |x| = 1.25.
                    if (y < 0.75f || y > 2.0f || ax > 1.6f) return 0;
                    float h = 0.5f, pitch = 0.5f;
                    float brow = Stroke(Math.Abs(y - 0.92f), 0.025f, px) * Stroke(ax, 1.25f, px);
                    float runes = 0f;
                    for (int i = 0; i < Odin.Length; i++)
                    {
                        // With four glyphs and a pitch of 0.5, the offsets are -0.75, -0.25, 0.25
                        // and 0.75. The +0.30 puts the middle of each 0.6-wide glyph box on its
                        // offset. Multiplying by h turns the glyph distance back into face units.
                        float offset = (i - (Odin.Length - 1) * 0.5f) * pitch;
                        runes = Math.Max(runes, Stroke(RuneDistance(Odin[i], (x - offset) / h + 0.30f, (y - 1.05f) / h) * h, 0.035f, px));
                    }
                    return Math.Max(brow, runes);
                }
                case 2:
                    return Symbol(Valknut, x, y - 1.32f, 0.55f, 0.070f, px);
                case 3:
                {
                    // A centre stroke from y = -2.35 to -3.05, a mirrored pair of strokes at |x| =
                    // 0.30, a bar across the top at y = -2.25, and two dots. The dots are Ring
                    // calls with radius 0, which give the plain distance to (±0.30, -3.00), so a
                    // Stroke of 0.05 draws a filled dot.
                    if (y > -2.10f || y < -3.30f || ax > 0.70f) return 0;
                    return Math.Max(
                        Math.Max(Stroke(Segment(x, y, 0.0f, -2.35f, 0.0f, -3.05f), 0.045f, px), Stroke(Segment(ax, y, 0.30f, -2.40f, 0.30f, -2.90f), 0.040f, px)),
                        Math.Max(Stroke(Segment(ax, y, 0.0f, -2.25f, 0.36f, -2.25f), 0.030f, px), Stroke(Ring(ax, y, 0.30f, -3.00f, 0.0f), 0.05f, px)));
                }
                case 4:
                {
                    if (y > -0.30f || y < -1.90f || ax < 0.30f || ax > 2.20f) return 0;
                    float v = 0f;
                    // Three diagonal strokes on each side, starting at ax = 0.55, 0.81 and 1.07.
                    // The taper makes each stroke thinner further down. For i = 0, the half-width
                    // is 0.08 at y = -0.65 and about 0.027 at y = -1.45.
                    for (int i = 0; i < 3; i++)
                    {
                        float top = 0.55f + i * 0.26f;
                        float d = Segment(ax, y, top, -0.55f - i * 0.05f, top + 0.38f, -1.45f - i * 0.08f);
                        float taper = Clamp01((y + 1.55f + i * 0.08f) / 0.9f);
                        v = Math.Max(v, Stroke(d, 0.02f + 0.06f * taper, px));
                    }
                    return v;
                }
                case 5:
                {
                    // A solid band for |y + 0.02| ≤ 0.42 and ax < 2.25. Its edges are softened
                    // over at least 0.08 along y and 0.25 across, however small px is, so the band
                    // fades out instead of stopping sharply.
                    float along = Math.Abs(y + 0.02f) - 0.42f;
                    float across = ax - 2.25f;
                    return Clamp01(0.5f - along / Math.Max(px, 0.08f)) *
                           Clamp01(0.5f - across / Math.Max(px, 0.25f));
                }
                case 6:
                    return Symbol(Triquetra, ax - 1.38f, y + 0.95f, 0.40f, 0.075f, px);
                case 7:
                    return Symbol(HelmOfAwe, x, y - 1.35f, 0.60f, 0.060f, px);
                case 8:
                    // Flipping y makes the stem start at y = -2.22 and run 0.68 towards more
                    // negative y.
                    return Bindrune(x, -2.22f - y, 0.68f, 0.32f, 0.030f, px);
                case 9:
                    return Symbol(Triskelion, ax - 1.38f, y + 0.95f, 0.38f, 0.09f, px);
                default:
                    return 0;
            }
        }

        private static float Chest(int design, float x, float y, float px, TattooGeometry g)
        {
            switch (design)
            {
                // Each symbol is placed with Symbol, where r is its size on the chest and w is its
                // stroke width as a fraction of r.
                case 1: return Symbol(Valknut, x, y, 0.055f, 0.070f, px);
                case 2: return Symbol(Vegvisir, x, y, 0.075f, 0.030f, px);
                case 3: return Symbol(Triquetra, x, y + 0.005f, 0.050f, 0.060f, px);
                case 4: return Symbol(SunWheel, x, y, 0.060f, 0.035f, px);
                case 5:
                {
                    // The collar follows the parabola y = 0.040 + 0.90x² for |x| ≤ 0.15. Its slope
                    // is 1.8x, so sec = √(1 + 3.24x²). Dividing by sec turns the offset along y
                    // into roughly a perpendicular distance. Example: at x = 0.1, upper = 0.049
                    // and sec ≈ 1.016.
                    const float cross = 0.040f, drop = 0.90f;
                    float ax = Math.Abs(x);
                    if (ax > 0.15f) return 0f;
                    float upper = cross + drop * ax * ax;
                    float sec = (float)Math.Sqrt(1d + 3.24d * ax * ax);
                    float v = (y - upper) / sec;
                    float plait = Plait(x, v, 0.011f, 0.030f, px);
                    // A small ring of radius 0.009 sits on the curve at each end, x = ±0.135. The
                    // plait is faded out just inside those rings by Stroke(ax, 0.126).
                    float hem = Stroke(Ring(ax, y, 0.135f, cross + drop * 0.135f * 0.135f, 0.009f), 0.0011f, px);
                    return Math.Max(plait * Stroke(ax, 0.126f, px), hem);
                }
                case 6: return Symbol(Triskelion, x, y, 0.055f, 0.09f, px);
                case 7: return Symbol(Horns, x, y, 0.060f, 0.05f, px);
                case 8: return Symbol(HelmOfAwe, x, y, 0.070f, 0.035f, px);
                case 9: return Symbol(CrossedSwords, x, y - 0.005f, 0.085f, 0.028f, px);
                case 10: return Symbol(RuneSeal, x, y, 0.080f, 0.020f, px);
                default: return 0;
            }
        }

        private static float Back(int design, float x, float y, float px, TattooGeometry g)
        {
            switch (design)
            {
                case 1: return Symbol(Yggdrasil, x, y + 0.010f, 0.110f, 0.032f, px);
                case 2: return Wings(Math.Abs(x), y, px);
                case 3:
                {
                    // Runes down the spine. Rows are 0.034 apart and glyphs are 0.024 tall. They
                    // run from 0.05 below the neck to 0.03 above the waist, measured from BackY.
                    // Rounding picks the nearest row. Example: y = top - 0.07 gives row 2 with its
                    // centre at top - 0.068. The rows cycle through every glyph in Runes. Rows
                    // whose centre falls below the bottom are dropped.
                    const float w = 0.034f, h = 0.024f;
                    float top = g.NeckY - g.BackY - 0.05f;
                    float bottom = g.WaistY - g.BackY + 0.03f;
                    if (Math.Abs(x) > h || y > top + h || y < bottom - h) return 0;
                    int row = (int)Math.Round((top - y) / w);
                    float cy = top - row * w;
                    if (row < 0 || cy < bottom) return 0;
                    return Stroke(RuneDistance(row % Runes.Length, x / h + 0.30f, (y - cy) / h + 0.50f) * h, 0.0014f, px);
                }
                case 4: return Symbol(Vegvisir, x, y, 0.110f, 0.025f, px);
                case 5: return Symbol(Valknut, x, y, 0.100f, 0.065f, px);
                case 6: return Symbol(RuneSeal, x, y, 0.120f, 0.016f, px);
                case 7:
                {
                    float ax = Math.Abs(x);
                    // The wings are shrunk to 0.85 and moved 0.04 out from the middle on each
                    // side, leaving room for the valknut. Dividing px by 0.85 keeps the edge
                    // softness right in the scaled coordinates.
                    float birds = ax > 0.04f ? Wings((ax - 0.04f) / 0.85f, y / 0.85f, px / 0.85f) : 0f;
                    return Math.Max(Symbol(Valknut, x, y + 0.005f, 0.060f, 0.070f, px), birds);
                }
                case 8: return Symbol(ShieldAxes, x, y + 0.010f, 0.120f, 0.028f, px);
                case 9: return Symbol(SerpentRing, x, y, 0.120f, 0.025f, px);
                case 10: return Symbol(Horns, x, y, 0.100f, 0.045f, px);
                case 11: return Symbol(HelmOfAwe, x, y, 0.105f, 0.030f, px);
                default: return 0;
            }
        }

        private static float Limb(int design, float turn, float t, float px,
            TattooGeometry.Limb limb, bool arm)
        {
            // turn is the fraction of the way round the limb. t is the distance along it, so u × f
            // lies on the upper part and u + lo × f on the lower. Legs use 1.25 times the band
            // widths and their own positions.
            float u = limb.Upper, lo = limb.Lower;
            float scale = arm ? 1f : 1.25f;
            switch (design)
            {
                case 1: return Band(BandKind.Runes, turn, t, u * (arm ? 0.55f : 0.45f), 0.013f * scale, px, limb);
                case 2: return Band(BandKind.Knot, turn, t, u * (arm ? 0.55f : 0.45f), 0.012f * scale, px, limb);
                case 3: return Band(BandKind.Teeth, turn, t, arm ? u + lo * 0.68f : u + lo * 0.30f, 0.0095f * scale, px, limb);
                case 4: return Serpent(turn, t, u * (arm ? 0.20f : 0.15f), u + lo * (arm ? 0.82f : 0.78f),
                    arm ? 2.5f : 3.0f, 0.0085f * scale, px, limb);
                case 5:
                    return Math.Max(Math.Max(
                        Band(BandKind.Knot, turn, t, u * (arm ? 0.30f : 0.25f), 0.0095f * scale, px, limb),
                        Band(BandKind.Runes, turn, t, u * (arm ? 0.70f : 0.62f), 0.011f * scale, px, limb)),
                        Math.Max(Band(BandKind.Teeth, turn, t, u + lo * (arm ? 0.42f : 0.28f), 0.009f * scale, px, limb),
                        Band(BandKind.Lines, turn, t, u + lo * (arm ? 0.82f : 0.70f), 0.003f * scale, px, limb)));
                case 6: return OnLimb(Triskelion, turn, t, 0.25f, u * (arm ? 0.30f : 0.40f), arm ? 0.032f : 0.050f, 0.10f, px, limb);
                case 7: return OnLimb(HelmOfAwe, turn, t, 0.25f, u * (arm ? 0.30f : 0.40f), arm ? 0.036f : 0.055f, 0.045f, px, limb);
                case 8:
                {
                    // The bindrune runs from 12% to 74% of the way down the lower part. Its offset
                    // round the limb is measured in length, using the circumference 40% of the way
                    // down the lower part. For legs it is centred at turn 0.25. r - floor(r + 0.5)
                    // wraps the offset into [-0.5, 0.5); for example, turn 0.9 becomes -0.1.
                    float across = limb.Circumference(u + lo * 0.40f);
                    float r = turn - (arm ? 0f : 0.25f);
                    return Bindrune((r - (float)Math.Floor(r + 0.5f)) * across,
                        t - (u + lo * 0.12f), lo * 0.62f, arm ? 0.022f : 0.028f, 0.0011f, px);
                }
                case 9:
                {
                    // Both coordinates are divided by length = 0.42 × lo, so the sword's unit
                    // shape, from about -1 to 1 along it, fits the middle of the lower part. px is
                    // divided the same way. The filled-sword distance in inside is not read here.
                    float c = u + lo * 0.5f, length = lo * 0.42f;
                    float around = (turn - (float)Math.Floor(turn + 0.5f)) * limb.Circumference(c) / length;
                    float along = (t - c) / length;
                    if (Math.Abs(around) > 0.40f || Math.Abs(along) > 1.10f) return 0;
                    float inside;
                    float d = SwordDistance(around, along, out inside);
                    return Stroke(d, 0.012f, px / length);
                }
                default:
                    return 0;
            }
        }

        private enum BandKind { Runes, Knot, Teeth, Lines }

        private static float Band(BandKind kind, float turn, float t, float center, float h,
            float px, TattooGeometry.Limb limb)
        {
            // A ring round the limb at center with half-height h. Its two edge lines sit at |dt| =
            // h, and the pattern fills the space between them. The 0.004 margin leaves room for
            // those lines and their softened edges.
            float dt = t - center;
            if (Math.Abs(dt) > h + 0.004f) return 0f;
            float across = limb.Circumference(center);
            float across0 = turn * across;
            const float w = 0.0008f;   // a painted mark, not a ribbon
            float edge = Stroke(Math.Abs(Math.Abs(dt) - h), w, px);
            switch (kind)
            {
                case BandKind.Lines:
                    return edge;
                case BandKind.Runes:
                {
                    float glyph = h * 1.2f;
                    // Glyphs are 1.2h tall and spaced 1.15 glyph heights apart, and a whole number
                    // of them fits round the limb. Example: across = 0.3 and h = 0.013 give glyph
                    // = 0.0156, n = round(16.72) = 17 and pitch ≈ 0.0176. Adding 0.5 to turn maps
                    // -0.5 to 0.5 onto cells 0 to n.
                    int n = Math.Max(1, (int)Math.Round(across / (glyph * 1.15f)));
                    float pitch = across / n;
                    float r = (turn + 0.5f) * n;
                    int i = (int)Math.Floor(r);
                    float ac = (r - i - 0.5f) * pitch;
                    // (i % 8 + 8) % 8 keeps the glyph index between 0 and 7 even when i is
                    // negative, so the band only uses the first eight glyphs.
                    float runes = Stroke(RuneDistance((i % 8 + 8) % 8, ac / glyph + 0.30f,
                        dt / glyph + 0.5f) * glyph, 0.0011f, px);
                    return Math.Max(edge, runes);
                }
                case BandKind.Knot:
                {
                    float cross = h * 3.4f;
                    // The period is set to across / n, so a whole number of plait periods fits
                    // round the limb and the pattern meets itself where turn wraps.
                    int n = Math.Max(1, (int)Math.Round(across / cross));
                    return Math.Max(edge, Plait(across0, dt, h * 0.78f, across / n, px));
                }
                default: // Teeth
                {
                    // There are n teeth round the limb, and ac is the offset within one tooth from
                    // -0.5 to 0.5. across2 runs from 0 at dt = -depth to 1 at dt = +depth. The
                    // tooth's half-width, 0.5 × (1 - across2) of a cell, shrinks from a full cell,
                    // where neighbours touch, to a point. Outside that range only the edge lines
                    // are drawn.
                    float pitch = h * 1.3f;
                    int n = Math.Max(1, (int)Math.Round(across / pitch));
                    float p = across / n;
                    float r = (turn + 0.5f) * n;
                    float ac = r - (float)Math.Floor(r) - 0.5f;
                    float depth = h - 0.0022f;
                    float across2 = (dt + depth) / (2 * depth);
                    if (across2 < 0f || across2 > 1f) return edge;
                    // Normalised by slope, so the teeth are triangles whose
                    // flanks meet those of their neighbours.
                    float v = (Math.Abs(ac) - 0.5f * (1f - across2)) * p /
                              (float)Math.Sqrt(1d + p * p / (16d * depth * depth));
                    return Math.Max(edge, Fill(v, px));
                }
            }
        }

        // Two sine strands in mirror image, each drawn as a pair of lines.
        // Where they cross, the strands alternate from cell to cell which one
        // lies on top, so they read as one plait.
        private static float Plait(float u, float v, float h, float period, float px,
            float line = 0.0007f, float gap = 0.0012f)
        {
            // Each strand's outer line reaches h, because the strand swings by m = h - a and its
            // two lines sit a on either side of its centre.
            if (Math.Abs(v) > h + px) return 0f;
            float a = h * 0.28f;
            float m = h - a;
            float theta = 2 * 3.14159265f * u / period;
            float s = (float)Math.Sin(theta);
            float c = (float)Math.Cos(theta);
            float c0 = m * s;
            // c1 is the slope of the strand, and dividing by sec = √(1 + c1²) turns the offset
            // along v into roughly a perpendicular distance. That keeps the lines the same width
            // where they lean.
            float c1 = m * 2 * 3.14159265f / period * c;
            float sec = (float)Math.Sqrt(1 + c1 * c1);
            float e0 = Math.Abs(v - c0) / sec;   // distance to the first strand
            float e1 = Math.Abs(v + c0) / sec;   // distance to the second strand
            float first = Stroke(Math.Abs(e0 - a), line, px);
            float second = Stroke(Math.Abs(e1 - a), line, px);
            // The strands cross where sin is 0, at u = k × period/2, so rounding 2u/period gives
            // each crossing a cell of its own. Alternating odd and even cells swaps which strand
            // is on top. The strand underneath is cut away within a + gap of the upper strand's
            // centre.
            int cell = (int)Math.Round(2 * u / period);
            float clear = a + gap;
            if ((cell & 1) == 0) second *= Clamp01((e0 - clear) / px + 0.5f);      // first strand on top
            else first *= Clamp01((e1 - clear) / px + 0.5f);                     // second strand on top
            return Math.Max(first, second);
        }

        private static float Serpent(float turn, float t, float t0, float t1, float turns,
            float w, float px, TattooGeometry.Limb limb)
        {
            float span = t1 - t0;
            float p = (t - t0) / span;
            // The small margins let the tail's tip and the head, which continues beyond t1, be
            // drawn.
            if (p < -0.02f || p > 1.06f) return 0f;

            float across0 = limb.Circumference(t);
            // The coil goes round `turns` times, from 0.25 - turns at t0 to exactly 0.25 at t1.
            // The head therefore lies at turn 0.25, the same place OnLimb uses for the shoulder
            // and thigh symbols. Beyond t1, p is held at 1, so the head carries straight on along
            // the limb.
            float a0 = 0.25f - turns;
            float r = turn - (a0 + turns * Math.Min(p, 1f));
            r -= (float)Math.Floor(r + 0.5f);
            // k is how far the coil moves round per unit along the limb. curve = √(1 + k²)
            // converts the offset round the limb into a distance at right angles to the coil, and
            // the length along the limb into length along the coil.
            float k = turns * across0 / span;
            float curve = (float)Math.Sqrt(1f + k * k);
            float across = r * across0 / curve;
            float along = p * span * curve;
            float len = span * curve;
            return Coil(along, across, len, w, px);
        }

        // A serpent laid along its centre line: body, then a head.
        private static float Coil(float along, float across, float length, float w, float px)
        {
            // The body grows from nothing at the tail to radius w over the first 20% of its
            // length. The scale marks are a line on each side at 0.38r and a dot every 1.6w. They
            // are cut out of the filled body rather than drawn on top.
            if (along > length)
                return Head(along - length, across, w, px);
            float tail = along / length;
            float r = w * Math.Min(1f, tail / 0.2f);
            float ax = Math.Abs(across);
            float d = ax - r;
            float body = Fill(d, px);
            // Scales: a line down each side and a row of dots along the middle.
            float period = w * 1.6f;
            float a = along / period;
            float ph = (a - (float)Math.Floor(a) - 0.5f) * period;
            float bows = Math.Min(Math.Abs(ax - r * 0.38f) - r * 0.10f,
                (float)Math.Sqrt(ph * ph + across * across) - r * 0.16f);
            float fine = body * Clamp01(bows / px + 0.5f);
            // Only the last 10% needs the head. There, the body stops w short of the end so that
            // it joins the head.
            if (tail < 0.9f) return fine;
            return Math.Max(fine * Clamp01((length - along - w) / px + 0.5f),
                Head(along - length, across, w, px));
        }

        // The head: a lens with two eyes cut out of it and a forked tongue.
        private static float Head(float along, float across, float w, float px)
        {
            // The lens runs from -1.2w to 3.4w with a half-width of 1.45w. The eyes are holes of
            // radius 0.26w at (1.7w, ±0.62w). The tongue runs from 3.3w to 4.3w and then forks to
            // (4.9w, ±0.35w); because side is |across|, one line draws both prongs.
            float lens = LensDistance(along, across, -1.2f * w, 0f, 3.4f * w, 0f, 1.45f * w);
            float side = Math.Abs(across);
            float eye = Distance(along, side, 1.7f * w, 0.62f * w) - 0.26f * w;
            float head = Fill(lens, px) * Clamp01(eye / px + 0.5f);
            float tongue = Math.Min(Segment(along, side, 3.3f * w, 0f, 4.3f * w, 0f),
                Segment(along, side, 4.3f * w, 0f, 4.9f * w, 0.35f * w));
            return Math.Max(head, Stroke(tongue, w * 0.08f, px));
        }

        // Quadratic curve through the wing's three control points, s from root to tip.
        private static void WingEdge(float s, out float x, out float y)
        {
            // Example: s = 0.5 gives x = 0.25 × 0.022 + 0.5 × 0.09 + 0.25 × 0.17 = 0.093 and y =
            // 0.095.
            float w = 1f - s;
            x = w * w * WingP0x + 2f * w * s * WingP1x + s * s * WingP2x;
            y = w * w * WingP0y + 2f * w * s * WingP1y + s * s * WingP2y;
        }

        // Each feather is a lens from its root point along its own tilt; each
        // row of feathers lies over the row before it.
        private static float Wings(float ax, float y, float px)
        {
            // The box covers both rows of feathers and the edge curve, so anything outside it gets
            // no ink.
            if (ax > 0.24f || y < -0.14f || y > 0.14f) return 0f;
            float v = 0f;
            foreach (Feather[] row in WingRows)
            {
                float d = float.MaxValue;
                float row0 = 0;
                foreach (Feather f in row)
                {
                    // LensDistance is negative inside a feather. d keeps the smallest value, so d
                    // < 0 means the point lies inside some feather of this row.
                    float e = LensDistance(ax, y, f.Ax, f.Ay, f.Bx, f.By, f.Half);
                    if (e < d) d = e;
                    float strokeV = Stroke(Math.Abs(e), 0.0009f, px);
                    // Quill: along the feather's own axis, from its root to 75% along.
                    float quill = Stroke(Segment(ax, y, f.Ax, f.Ay,
                        f.Ax + (f.Bx - f.Ax) * 0.75f, f.Ay + (f.By - f.Ay) * 0.75f), 0.0006f, px)
                        * Clamp01(-e / px);
                    row0 = Math.Max(row0, Math.Max(strokeV, quill));
                }
                // Ink from earlier rows is cleared wherever the point is inside a feather of this
                // row. That is what makes the second row lie over the first.
                v = Math.Max(v * Clamp01(d / px + 0.5f), row0);
            }
            // Upper edge of the wing, along the curve the feathers grow from.
            float d2 = float.MaxValue;
            float lastX = WingP0x, lastY = WingP0y;
            // The curve is approximated by 16 straight pieces. Within 0.004 of it the feathers are
            // cleared, and a line of half-width 0.0028 is drawn along it.
            for (int i = 1; i <= 16; i++)
            {
                WingEdge(i / 16f, out float qx, out float qy);
                d2 = Math.Min(d2, Segment(ax, y, lastX, lastY, qx, qy));
                lastX = qx;
                lastY = qy;
            }
            return Math.Max(v * Clamp01((d2 - 0.004f) / px + 0.5f), Stroke(d2, 0.0028f, px));
        }

        // ------------------------------------------------------------------
        // Primitives. Shapes are radius 1 about the origin; w and px are in the
        // same units. Stroke gives a smooth inked line of half-width w.
        // ------------------------------------------------------------------

        private delegate float Shape(float x, float y, float w, float px);

        /// <summary>
        /// Scales the point so the symbol has radius 1, and returns 0 beyond a radius of √1.3 ≈
        /// 1.14. w is halved, so callers pass the full stroke width as a fraction of r. Example: r
        /// = 0.055 and w = 0.070 give a half-width of 0.035 unit, or about 0.0019 on the body.
        /// </summary>
        private static float Symbol(Shape shape, float x, float y, float r, float w, float px)
        {
            float sx = x / r, sy = y / r;
            if (sx * sx + sy * sy > 1.3f) return 0f;
            return shape(sx, sy, w * 0.5f, px / r);
        }

        private static float Valknut(float x, float y, float w, float px)
        {
            // Three triangles of size 0.74, centred on a circle of radius 0.20 at 90°, 210° and
            // 330° and raised by 0.06.
            const float R = 0.20f;
            float size = 0.74f;
            float[] d = new float[3];
            for (int i = 0; i < 3; i++)
            {
                double t = (90 + 120 * i) * Math.PI / 180.0;
                d[i] = TriangleDistance(x, y,
                    R * (float)Math.Cos(t), R * (float)Math.Sin(t) + 0.06f, size);
            }
            // Each triangle passes under its neighbour, so the three interlace.
            float v = 0f;
            for (int i = 0; i < 3; i++)
                v = Math.Max(v, Stroke(d[i], w, px) * Clamp01((d[(i + 2) % 3] - w * 2.2f) / px + 0.5f));
            return v;
        }

        private static float Vegvisir(float x, float y, float w, float px)
        {
            // A hub ring of radius 0.12, with eight arms every 45° starting at 90°. u is the
            // distance along an arm and v the distance across it. i % 4 picks the ornament, so
            // opposite arms (i and i + 4) match. Arms with u < 0.05 are skipped, so no arm draws
            // back through the centre.
            float ds = Ring(x, y, 0f, 0f, 0.120f);
            for (int i = 0; i < 8; i++)
            {
                double angle = (90 + 45 * i) * Math.PI / 180.0;
                float cs = (float)Math.Cos(angle), sn = (float)Math.Sin(angle);
                float u = x * cs + y * sn;
                float v = x * sn - y * cs;
                if (u < 0.05f) continue;
                float flick = 0.95f, bar = 0f;
                switch (i % 4)
                {
                    case 0: // hooked bar and a short bar
                        bar = Math.Min(Segment(u, v, 0.74f, -0.13f, 0.74f, 0.13f),
                               Math.Min(Segment(u, Math.Abs(v), 0.74f, 0.13f, 0.92f, 0.13f),
                                        Segment(u, v, 0.30f, -0.07f, 0.30f, 0.07f)));
                        break;
                    case 1: // two bars
                        bar = Math.Min(Segment(u, v, 0.66f, -0.11f, 0.66f, 0.11f),
                                       Segment(u, v, 0.82f, -0.15f, 0.82f, 0.15f));
                        break;
                    case 2: // ring and bar
                        flick = 0.78f;
                        bar = Math.Min(Ring(u, v, 0.86f, 0f, 0.08f), Segment(u, v, 0.55f, -0.12f, 0.55f, 0.12f));
                        break;
                    default: // two chevrons and a ring
                        bar = Math.Min(Segment(u, Math.Abs(v), 0.95f, 0f, 0.80f, 0.12f),
                               Math.Min(Segment(u, Math.Abs(v), 0.82f, 0f, 0.68f, 0.12f),
                                        Ring(u, v, 0.4f, 0f, 0.05f)));
                        break;
                }
                ds = Math.Min(ds, Math.Min(Segment(u, v, 0.12f, 0f, flick, 0f), bar));
            }
            return Stroke(ds, w, px);
        }

        private static float Triquetra(float x, float y, float w, float px)
        {
            const float S = 1.257f;
            // Scaling by S enlarges the shape before the lunes are built, and dividing the
            // distance by S afterwards brings it back to the unit circle.
            x *= S; y *= S;
            // Three lunes, each the overlap of two circles about neighbouring
            // points on the unit circle, and a ring through them.
            float r = 1.15f, m = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                double a0 = (-90 + 120 * i) * Math.PI / 180.0;
                double a1 = (30 + 120 * i) * Math.PI / 180.0;
                float c0 = Distance(x, y, (float)Math.Cos(a0), (float)Math.Sin(a0)) - r;
                float c1 = Distance(x, y, (float)Math.Cos(a1), (float)Math.Sin(a1)) - r;
                // The larger of the two signed circle distances is the distance to their overlap,
                // and its absolute value traces the lune's outline. The centres are 120° apart:
                // -90° and 30°, then 30° and 150°, then 150° and 270°.
                float lune = Math.Max(c0, c1);
                m = Math.Min(m, Math.Abs(lune));
            }
            m = Math.Min(m, Ring(x, y, 0f, 0f, 0.62f));
            return Stroke(m / S, w, px);
        }

        private static float Triskelion(float x, float y, float w, float px)
        {
            // Three arms spiralling out from points on a small hub: each arm is a
            // spiral of 1.6 turns that grows to the hub's radius.
            const float hub = 0.5f;
            const float turn = 3.2f * 3.14159265f;
            const float Pitch = hub / turn;           // radial advance per radian
            float m = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                double a = (90 + 120 * i) * Math.PI / 180.0;
                // Arm i starts at a point on the hub circle. tStart is chosen so that the spiral
                // ends, at t = turn with radius hub, in the direction a + π from that point, which
                // is exactly the origin. The three arms therefore meet in the middle.
                float sx0 = hub * (float)Math.Cos(a), sy0 = hub * (float)Math.Sin(a);
                double tStart = a + Math.PI - turn;
                float circle = Distance(x, y, sx0, sy0);
                double rel = Math.Atan2(y - sy0, x - sx0) - tStart;
                // rel is wrapped into [0, 2π). Trying n = 0, 1 and 2 covers angles up to 6π, which
                // is more than the 3.2π the spiral needs. Windings beyond turn are skipped.
                rel -= Math.Floor(rel / (2 * Math.PI)) * Math.PI * 2;
                for (int n = 0; n < 3; n++)
                {
                    double t = rel + 2 * Math.PI * n;
                    if (t > turn) continue;
                    m = Math.Min(m, Math.Abs(circle - Pitch * (float)t));
                }
            }
            return Stroke(m, w, px);
        }

        private static float HelmOfAwe(float x, float y, float w, float px)
        {
            // A hub ring of radius 0.14, with eight arms every 45°. Because v is taken as an
            // absolute value, each arm is symmetric. Each arm has a shaft from 0.14 to 0.96, a
            // crossbar at 0.78 with hooks out to 0.94, and a shorter bar at 0.50 with hooks out to
            // 0.60.
            float ds = Ring(x, y, 0f, 0f, 0.14f);
            for (int i = 0; i < 8; i++)
            {
                double angle = (90 + 45 * i) * Math.PI / 180.0;
                float cs = (float)Math.Cos(angle), sn = (float)Math.Sin(angle);
                float u = x * cs + y * sn;
                float v = Math.Abs(x * sn - y * cs);
                if (u < 0.10f) continue;
                float da = Segment(u, v, 0.14f, 0f, 0.96f, 0f);
                float db = Segment(u, v, 0.78f, 0f, 0.78f, 0.15f);
                float dc = Segment(u, v, 0.78f, 0.15f, 0.94f, 0.15f);
                float dd = Segment(u, v, 0.50f, 0f, 0.50f, 0.11f);
                float de = Segment(u, v, 0.50f, 0.11f, 0.60f, 0.11f);
                ds = Math.Min(ds, Math.Min(Math.Min(Math.Min(da, db), dc), Math.Min(dd, de)));
            }
            return Stroke(ds, w, px);
        }

        private static float Horns(float x, float y, float w, float px)
        {
            // Three interlocked horns, each passing under its neighbour.
            float[] d = new float[3];
            for (int i = 0; i < 3; i++)
            {
                double psi = -120.0 * i * Math.PI / 180.0;
                float cs = (float)Math.Cos(psi), sn = (float)Math.Sin(psi);
                // The minus signs turn each copy a further 180°, on top of its -120° × i turn.
                d[i] = HornDistance(-x * cs - y * sn, -x * sn + y * cs);
            }
            float v = 0f;
            for (int i = 0; i < 3; i++)
                v = Math.Max(v, Stroke(Math.Abs(d[i]), w, px) * Clamp01((d[(i + 2) % 3] - w * 1.5f) / px + 0.5f));
            return v;
        }

        // A horn: a tapering arc about (0.20, 0.30), closed at its open end by a
        // point and a short stroke.
        private static float HornDistance(float x, float y)
        {
            // t is the angle measured clockwise from 40° about the centre (0.20, 0.30), wrapped
            // into [0, 2π). Within the 230° sweep, the value is the distance to a circle of radius
            // 0.5 less a half-thickness that tapers from 0.17 to 0. It is negative inside the
            // horn, so Horns takes its absolute value to get the outline.
            double t = 40 * Math.PI / 180.0 - Math.Atan2(y - 0.30f, x - 0.20f);
            t -= Math.Floor(t / (2 * Math.PI)) * Math.PI * 2;
            const float Reach = 0.50f;
            float dr = Distance(x, y, 0.20f, 0.30f);
            const double Sweep = 230 * Math.PI / 180;     // sweep of the horn
            const float Inner = 0.33f;                    // inner end of the closing stroke
            // At u = 0 the horn spans radii 0.33 to 0.67, which is exactly where the closing
            // stroke from Inner to 0.67 lies along 40°.
            if (t <= Sweep)
            {
                float u = (float)(t / Sweep);
                return Math.Abs(dr - Reach) - 0.17f * (float)Math.Pow(1 - u, 0.85);
            }
            // The angle -190° is where the sweep ends (40° - 230°), so point a is the horn's
            // narrow tip.
            double at = -190.0 * Math.PI / 180.0;
            float a = Distance(x, y, 0.20f + 0.5f * (float)Math.Cos(at), 0.30f + 0.5f * (float)Math.Sin(at));
            float cos = (float)Math.Cos(40 * Math.PI / 180.0), sin = (float)Math.Sin(40 * Math.PI / 180.0);
            float b = Segment(x, y, 0.20f + Inner * cos, 0.30f + Inner * sin, 0.20f + 0.67f * cos, 0.30f + 0.67f * sin);
            return Math.Min(a, b);
        }

        // Distance to a sword's outline (blade, guard, grip and pommel) and to a
        // line down the blade; inside is the signed distance to the filled sword.
        private static float SwordDistance(float around, float along, out float inside)
        {
            // The guard, grip and pommel are a box, a box and a circle. max() gives the exact box
            // distance inside and near the flat sides. inside takes the smallest of the four
            // shapes, so it is negative anywhere inside the sword.
            float aa = Math.Abs(around);
            float blade = PolygonDistance(aa, along, Blade);
            // guard, then the grip, then the pommel
            float guard = Math.Max(Math.Abs(along + 0.56f) - 0.05f, aa - 0.24f);
            float grip = Math.Max(Math.Abs(along + 0.75f) - 0.16f, aa - 0.04f);
            float pommel = Distance(aa, along, 0f, -0.95f) - 0.06f;
            inside = Math.Min(Math.Min(blade, guard), Math.Min(grip, pommel));
            float bladeAndGuard = Math.Min(Math.Abs(blade), Math.Abs(guard));
            float gripAndPommel = Math.Min(Math.Abs(grip), Math.Abs(pommel));
            // The line down the middle of the blade is part of the returned outline.
            float fuller = Segment(aa, along, 0.00f, -0.46f, 0.00f, 0.70f);
            return Math.Min(Math.Min(bladeAndGuard, gripAndPommel), fuller);
        }

        private static float CrossedSwords(float x, float y, float w, float px)
        {
            float v = 0f;
            for (int i = 0; i < 2; i++)
            {
                // Each sword is turned ±38°. The first sword is cleared wherever the second one's
                // filled shape, widened by w, covers it, so the second sword lies on top. Here
                // around holds that signed distance.
                double theta = (i == 0 ? 38 : -38) * Math.PI / 180.0;
                float cs = (float)Math.Cos(theta), sn = (float)Math.Sin(theta);
                float around;
                float sword = Stroke(SwordDistance(x * cs - y * sn, x * sn + y * cs, out around), w, px);
                v = i == 0 ? sword : Math.Max(v * Clamp01((around - w) / px + 0.5f), sword);
            }
            return v;
        }

        private static float RuneSeal(float x, float y, float w, float px)
        {
            // Rings at 0.98, 0.80 and 0.50. The band between the outer two rings holds the plait,
            // the next band down holds the runes, and the centre holds a triskelion scaled to
            // 0.42.
            float rho = (float)Math.Sqrt(x * x + y * y);
            float m = Stroke(Math.Min(Math.Abs(rho - 0.98f), Math.Min(Math.Abs(rho - 0.80f), Math.Abs(rho - 0.50f))), w, px);
            float az = (float)Math.Atan2(y, x);
            if (rho > 0.80f && rho < 0.98f)
            {
                // Knotwork round the outer ring.
                float unit = (float)(2 * Math.PI / 20 * 0.89);
                m = Math.Max(m, Plait(az * 0.89f, rho - 0.89f, 0.075f, unit, px, w * 0.6f, w * 1.2f));
            }
            else if (rho > 0.52f && rho < 0.78f)
            {
                int n = Runes.Length;
                // All 22 glyphs are spread round the ring. i is clamped so that az = π, which
                // gives k = n, still falls in the last sector. Multiplying by 0.65 turns the angle
                // into arc length at the middle of the band. Using n - 1 - i and -an sets the
                // order and direction in which the runes go round.
                float k = (float)((az + Math.PI) / (2 * Math.PI)) * n;
                int i = (int)Math.Min(n - 1, Math.Floor(k));
                float an = (k - i - 0.5f) * (float)(Math.PI * 2 / n) * 0.65f;
                float radius = 0.18f;
                m = Math.Max(m, Stroke(RuneDistance(n - 1 - i, -an / radius + 0.30f, (rho - 0.56f) / radius) * radius, w * 0.9f, px));
            }
            else if (rho < 0.46f)
            {
                m = Math.Max(m, Triskelion(x / 0.42f, y / 0.42f, w / 0.42f, px / 0.42f));
            }
            return m;
        }

        private static float ShieldAxes(float x, float y, float w, float px)
        {
            // A round shield with a boss, and two crossed axes showing beyond it.
            float rho = (float)Math.Sqrt(x * x + y * y);
            float axes = 0f;
            // The axes are drawn only outside the shield and cleared below radius 0.58. The second
            // axe is mirrored through X. Each haft runs from -0.95 to 0.95.
            if (rho > 0.56f)
            {
                for (int i = 0; i < 2; i++)
                {
                    double theta = (i == 0 ? 35 : -35) * Math.PI / 180.0;
                    float cs = (float)Math.Cos(theta), sn = (float)Math.Sin(theta);
                    float X = (i == 0 ? -1f : 1f) * (x * cs - y * sn), Y = x * sn + y * cs;
                    float axis = Stroke(Segment(X, Y, 0f, -0.95f, 0f, 0.95f), w * 1.2f, px);
                    float head = Fill(PolygonDistance(X, Y, AxeHead), px);
                    axes = Math.Max(axes, Math.Max(axis, head));
                }
                axes *= Clamp01((rho - 0.58f) / px + 0.5f);    // not over the shield
            }
            // rims, and a diamond of lines between the inner rims
            float rims = Math.Min(Math.Abs(rho - 0.55f), Math.Min(Math.Abs(rho - 0.45f), Math.Abs(rho - 0.20f)));
            float a0 = Math.Abs(x), a1 = Math.Abs(y);
            float d00 = (a0 + a1) * 0.7071068f;
            float d45 = Math.Abs(a0 - a1) * 0.7071068f;
            float d45v = d00 > 0.2f && d00 < 0.45f ? Math.Abs(d45 - 0.035f) : float.MaxValue;
            float edge = Stroke(Math.Min(rims, d45v), w, px);
            float boss = Fill(rho - 0.12f, px);
            // 16 rivet dots at radius 0.50. The offset within each 1/16 sector is multiplied by
            // the arc length of a sector at radius 0.5 (2π × 0.5 / 16), which gives roughly the
            // distance round the ring.
            float bp = (float)(Math.Atan2(y, x) / (2 * Math.PI)) * 16;
            float bQ = (bp - (float)Math.Floor(bp) - 0.5f) * (float)(2 * Math.PI * 0.5 / 16);
            float bossPt = Fill((float)Math.Sqrt(bQ * bQ + (rho - 0.50f) * (rho - 0.50f)) - 0.018f, px);
            return Math.Max(Math.Max(axes, edge), Math.Max(boss, bossPt));
        }

        private static float SerpentRing(float x, float y, float w, float px)
        {
            // A serpent coiled in a ring round a Helm of Awe.
            float rho = (float)Math.Sqrt(x * x + y * y);
            float helm = 0f;
            // The serpent lies on a circle of radius 0.760, starting at 102°. around is the arc
            // length from that point. The body is 2π × 0.685 ≈ 4.30 long, against a full circle of
            // about 4.78, so about 0.47 is left for the head before the start point.
            if (rho < 0.52f) helm = HelmOfAwe(x / 0.50f, y / 0.50f, w / 0.50f, px / 0.50f);
            double phi = Math.Atan2(y, x) - 102 * Math.PI / 180.0;
            float around = (float)(phi - Math.Floor(phi / (2 * Math.PI)) * Math.PI * 2) * 0.760f;
            float length = (float)(2 * Math.PI * 0.685);
            return Math.Max(helm, Coil(around, rho - 0.760f, length, 0.110f, px));
        }

        private static float Bindrune(float x, float y, float length, float h,
            float w, float px)
        {
            // The stem runs along y from 0 to length, and h is both the glyph height and the limit
            // on |x|. n counts the whole steps of 1.05h that fit. Example for Face design 8:
            // length 0.68 and h 0.32 give n = 2 and pitch 0.34, and the two steps use runes 14 and
            // 3.
            if (y < -w - px || y > length + w + px || Math.Abs(x) > h) return 0f;
            float spine = Segment(x, y, 0, 0, 0, length);
            // One rune per step along the stem, every second mirrored.
            int n = Math.Max(1, (int)(length / (h * 1.05f)));
            float pitch = length / n;
            int i = Math.Max(0, Math.Min(n - 1, (int)(y / pitch)));
            int rune = BindruneRunes[i % BindruneRunes.Length];
            // Runes 12 and 14 are moved by 0.3 so that their vertical stroke sits on the stem, and
            // they are never mirrored. The other runes hang off the stem, on alternating sides
            // from step to step.
            bool mirr = rune == 12 || rune == 14;
            float cross = (i % 2 == 1) && !mirr ? -x : x;
            // v is 0 at the top of the glyph's h-tall box, centred in its step, and 1 at the
            // bottom. Glyph y therefore runs opposite to the stem's y.
            float v = (i * pitch + (pitch - h) * 0.5f + h - y) / h;
            return Stroke(Math.Min(spine, RuneDistance(rune, cross / h + (mirr ? 0.3f : 0f), v) * h), w, px);
        }

        // A symbol painted on the limb, centred aroundCenter turns round it and
        // center along it.
        private static float OnLimb(Shape shape, float turn, float t, float aroundCenter,
            float center, float r, float w, float px, TattooGeometry.Limb limb)
        {
            // The offset round the limb is wrapped into [-0.5, 0.5) and turned into length using
            // the circumference at center. Using center - t as y makes the symbol's +y point
            // towards smaller t.
            float d = turn - aroundCenter;
            d -= (float)Math.Floor(d + 0.5f);
            return Symbol(shape, d * limb.Circumference(center), center - t, r, w, px);
        }

        private static float SunWheel(float x, float y, float w, float px)
        {
            // Three rims with a cross between the inner two, four dots between the
            // arms, a dot at the centre and sixteen rays between the outer rims.
            float rho = (float)Math.Sqrt(x * x + y * y);
            // The rims are at 1.0, 0.80 and 0.26, and the dots sit at (±0.375, ±0.375).
            float rims = Math.Min(Math.Abs(rho - 1.0f), Math.Min(Math.Abs(rho - 0.80f), Math.Abs(rho - 0.26f)));
            float xa = Math.Abs(x), ya = Math.Abs(y);
            float cross = Math.Min(Segment(xa, ya, 0.26f, 0, 0.80f, 0), Segment(xa, ya, 0, 0.26f, 0, 0.80f));
            float v = Stroke(Math.Min(rims, cross), w, px);
            float dots = Fill(Distance(xa, ya, 0.375f, 0.375f) - 0.07f, px);
            float centre = Fill(rho - 0.07f, px);
            float rays = 0f;
            if (rho > 0.80f && rho < 1.0f)
            {
                float az = (float)(Math.Atan2(y, x) / (2 * Math.PI)) * 16;
                // Q is the offset within one of 16 sectors. The ray's half-width grows from 0 at
                // radius 0.8 to half a sector at 1.0, so the rays are triangles pointing inwards
                // that touch at the outer rim. 0.39 ≈ 2π/16, the arc length of a sector at radius
                // 1.
                float Q = az - (float)Math.Floor(az) - 0.5f;
                float hub2rim = (rho - 0.8f) / 0.2f;
                rays = Fill((Math.Abs(Q) - 0.5f * hub2rim) * 0.39f, px);
            }
            return Math.Max(Math.Max(v, rays), Math.Max(dots, centre));
        }

        // ------------------------------------------------------------------
        // Yggdrasil: a trunk with a branching crown above and roots below, all
        // kept inside a ring.
        // ------------------------------------------------------------------

        private static float[] MakeTree()
        {
            // The trunk and six branches of depth 4, 3, 3, 2, 3 and 3. A branch of depth d makes
            // 2^(d+1) - 1 segments. That gives 1 + 31 + 15 + 15 + 7 + 15 + 15 = 99 segments, or
            // 495 floats.
            var list = new System.Collections.Generic.List<float>();
            list.AddRange(new[] { 0f, -0.42f, 0f, 0.12f, 0.06f });      // trunk
            // crown
            Branch(list, 0f, 0.12f, 90, 0.34f, 0.045f, 4, 34);
            Branch(list, 0f, 0.12f, 130, 0.30f, 0.04f, 3, 30);
            Branch(list, 0f, 0.12f, 50, 0.30f, 0.04f, 3, 30);
            // roots
            Branch(list, 0f, -0.42f, -90, 0.20f, 0.04f, 2, 40);
            Branch(list, 0f, -0.42f, -145, 0.30f, 0.04f, 3, 28);
            Branch(list, 0f, -0.42f, -35, 0.30f, 0.04f, 3, 28);
            return list.ToArray();
        }

        /// <summary>
        /// Each branch draws its own segment and then two children from its tip. The children are
        /// 0.68 as long and 0.72 as wide, and their spread is 0.95 of their parent's. The children
        /// start from the tip after it has been pulled in, so the whole tree stays within TipReach.
        /// </summary>
        private static void Branch(System.Collections.Generic.List<float> list, float x, float y,
            double degrees, float length, float width, int depth, double spread)
        {
            double a = degrees * Math.PI / 180;
            float x1 = x + length * (float)Math.Cos(a);
            float y1 = y + length * (float)Math.Sin(a);
            // Pull the tip back inside the ring.
            float k = (float)Math.Sqrt(x1 * x1 + y1 * y1);
            if (k > TipReach) { x1 *= TipReach / k; y1 *= TipReach / k; }
            list.AddRange(new[] { x, y, x1, y1, width });
            if (depth > 0)
            {
                // Two children, spread either side of the parent's angle.
                Branch(list, x1, y1, degrees + spread, length * 0.68f, width * 0.72f, depth - 1, spread * 0.95);
                Branch(list, x1, y1, degrees - spread, length * 0.68f, width * 0.72f, depth - 1, spread * 0.95);
            }
        }

        /// <summary>
        /// Keeps branch tips inside the ring of radius 1 that Yggdrasil draws. Because it is a
        /// constant, MakeTree can use it while TreeSegments is still being set up, even though it
        /// comes later in the file.
        /// </summary>
        private const float TipReach = 0.9f;

        private static float Yggdrasil(float x, float y, float w, float px)
        {
            // The ring is drawn with half-width 1.2w. The tree's widths come from the table, not
            // from w.
            float m = Stroke(Math.Abs((float)Math.Sqrt(x * x + y * y) - 1f), w * 1.2f, px);
            var seg = TreeSegments;
            for (int i = 0; i < seg.Length; i += 5)
            {
                float half = seg[i + 4] * 0.5f;
                float x0 = seg[i], y0 = seg[i + 1], x1 = seg[i + 2], y1 = seg[i + 3];
                // A segment cannot add ink if its box, widened by its half-width and px, does not
                // contain the point, so Segment is not called for it.
                if (x < Math.Min(x0, x1) - half - px || x > Math.Max(x0, x1) + half + px ||
                    y < Math.Min(y0, y1) - half - px || y > Math.Max(y0, y1) + half + px) continue;
                m = Math.Max(m, Stroke(Segment(x, y, x0, y0, x1, y1), half, px));
            }
            return m;
        }

        // One glyph.
        private static float RuneDistance(int id, float x, float y)
        {
            // Outside the glyph's widened box the result is 1 glyph unit. Callers scale this by
            // the glyph size; for example, Face uses 0.5 against a stroke of 0.035, which gives no
            // ink. Each polyline is made of segments between its consecutive points.
            if (x < -0.40f || x > 1f || y < -0.40f || y > 1.40f) return 1f;
            float d = float.MaxValue;
            foreach (float[] q in Runes[id])
                for (int i = 0; i + 3 < q.Length; i += 2)
                    d = Math.Min(d, Segment(x, y, q[i], q[i + 1], q[i + 2], q[i + 3]));
            return d;
        }

        // ------------------------------------------------------------------
        // Coverage and distance helpers.
        // ------------------------------------------------------------------

        private static float Stroke(float d, float w, float px) { return Clamp01((w - d) / px + 0.5f); }
        /// <summary>
        /// d is signed: the result is 1 well inside (d &lt; -px/2), 0.5 on the edge, and 0 outside.
        /// </summary>
        private static float Fill(float d, float px) { return Clamp01(0.5f - d / px); }

        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        private static float Distance(float x, float y, float cx, float cy)
        {
            float dx = x - cx, dy = y - cy;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// With r = 0, this is the plain distance to the point, which is how the dots are drawn.
        /// </summary>
        private static float Ring(float x, float y, float cx, float cy, float r)
        {
            return Math.Abs(Distance(x, y, cx, cy) - r);
        }

        private static float Segment(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float lengthSquared = dx * dx + dy * dy;
            // A segment of zero length counts as its start point, so the code never divides by
            // zero.
            float f = lengthSquared > 1e-12f
                ? Clamp01(((x - ax) * dx + (y - ay) * dy) / lengthSquared)
                : 0;
            return Distance(x, y, ax + dx * f, ay + dy * f);
        }

        private static float TriangleDistance(float x, float y, float cx, float cy, float r)
        {
            float d = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // An equilateral triangle with its corners r from (cx, cy) at 90°, 210° and 330°.
                // The distance is unsigned, to its edges only.
                double a0 = (90 + 120 * i) * Math.PI / 180;
                double a1 = (90 + 120 * (i + 1)) * Math.PI / 180;
                d = Math.Min(d, Segment(x, y,
                    cx + r * (float)Math.Cos(a0), cy + r * (float)Math.Sin(a0),
                    cx + r * (float)Math.Cos(a1), cy + r * (float)Math.Sin(a1)));
            }
            return d;
        }

        private static float PolygonDistance(float x, float y, float[] points)
        {
            float v = float.MaxValue;
            bool inside = false;
            // The points are x,y pairs, and only each point and the next are joined, so a closed
            // outline must repeat its first point at the end. Each edge crossed to the right of
            // the point flips inside, and a point inside makes the distance negative. Edges that
            // are level with the point fail the first test, so the division never runs for them.
            for (int i = 0; i + 3 < points.Length; i += 2)
            {
                float x0 = points[i], y0 = points[i + 1], x1 = points[i + 2], y1 = points[i + 3];
                v = Math.Min(v, Segment(x, y, x0, y0, x1, y1));
                if ((y0 > y) != (y1 > y) && x < (x1 - x0) * (y - y0) / (y1 - y0) + x0) inside = !inside;
            }
            return inside ? -v : v;
        }

        private static float LensDistance(float x, float y, float ax, float ay, float bx, float by, float half)
        {
            // The lens is where two mirrored circular arcs through a and b overlap, Half across at
            // the middle. A lens of zero length becomes the distance to a point. Half must be
            // positive, since it is a divisor.
            float dx = bx - ax, dy = by - ay;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6f) return Distance(x, y, ax, ay);
            float ux = dx / length, uy = dy / length;     // along
            float ox = (ax + bx) * 0.5f, oy = (ay + by) * 0.5f;
            float along = (x - ox) * ux + (y - oy) * uy;
            float across = Math.Abs(-(x - ox) * uy + (y - oy) * ux);
            // Circular arc through both endpoints and the widest points.
            float rr = (length * 0.5f * (length * 0.5f) + half * half) / (2 * half);
            return Distance(along, across, 0f, half - rr) - rr;
        }
    }
}
