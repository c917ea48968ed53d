/*
 * Draws a circular arrow in the graphic's colour. A ring runs from 60° to 330°, counter-clockwise
 * from the +x axis, and is built from 28 quads. A triangular arrowhead sits at the 330° end. All
 * sizes scale with the shorter side of the rect. Quad, Triangle and Vertex append geometry to the
 * shared VertexHelper, using indices offset from its current vertex count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    internal sealed class ResetIcon : MaskableGraphic
    {
        private const int Segments = 28;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            Vector2 centre = rect.center;
            // Example: a 100×100 rect gives radius 36 and thickness 10.8, so the ring spans radii
            // 30.6 to 41.4.
            float radius = Mathf.Min(rect.width, rect.height) * 0.36f;
            float thickness = radius * 0.3f;
            for (int i = 0; i < Segments; i++)
            {
                // Each segment covers 270°/28, about 9.64°, and the last segment ends exactly at
                // 330°.
                float a = Mathf.Lerp(60f, 330f, i / (float)Segments) * Mathf.Deg2Rad;
                float b = Mathf.Lerp(60f, 330f, (i + 1) / (float)Segments) * Mathf.Deg2Rad;
                Quad(vh, Polar(centre, radius + thickness * 0.5f, a), Polar(centre, radius + thickness * 0.5f, b),
                    Polar(centre, radius - thickness * 0.5f, b), Polar(centre, radius - thickness * 0.5f, a));
            }

            const float tipAngle = 330f * Mathf.Deg2Rad;
            Vector2 tip = Polar(centre, radius, tipAngle);
            // The tangent points toward increasing angle, which is the way the arc runs, so the
            // arrowhead points onward from the arc's end. Outward is the radial unit vector, and
            // the base of the arrowhead straddles the ring by ±0.9·size. Example: with thickness
            // 10.8, size is 23.76.
            Vector2 tangent = new Vector2(-Mathf.Sin(tipAngle), Mathf.Cos(tipAngle));
            Vector2 outward = new Vector2(Mathf.Cos(tipAngle), Mathf.Sin(tipAngle));
            float size = thickness * 2.2f;
            Triangle(vh, tip + tangent * size, tip + outward * size * 0.9f, tip - outward * size * 0.9f);
        }

        private static Vector2 Polar(Vector2 centre, float radius, float angle) =>
            centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

        private void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Triangle indices are absolute, so each quad offsets them by the vertices already
            // added.
            int start = vh.currentVertCount;
            Vertex(vh, a);
            Vertex(vh, b);
            Vertex(vh, c);
            Vertex(vh, d);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }

        private void Triangle(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c)
        {
            int start = vh.currentVertCount;
            Vertex(vh, a);
            Vertex(vh, b);
            Vertex(vh, c);
            vh.AddTriangle(start, start + 1, start + 2);
        }

        private void Vertex(VertexHelper vh, Vector2 position)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vh.AddVert(vertex);
        }
    }
}
