/*
 * Draws a cross in the graphic's colour, centred in its rect, as two crossing diagonal bars.
 * OnPopulateMesh sizes the cross from the shorter side of the rect and calls Bar twice. Each call
 * appends a thin quad to the shared VertexHelper.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    internal sealed class CloseIcon : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            Vector2 centre = rect.center;
            float half = Mathf.Min(rect.width, rect.height) * 0.5f;
            // Bar width is 28% of half the shorter side, but never below 2 units. Example: a 20×20
            // rect gives half 10 and thickness 2.8, while a 10×10 rect gives 2.
            float thickness = Mathf.Max(2f, half * 0.28f);
            Bar(vh, centre + new Vector2(-half, -half), centre + new Vector2(half, half), thickness);
            Bar(vh, centre + new Vector2(-half, half), centre + new Vector2(half, -half), thickness);
        }

        private void Bar(VertexHelper vh, Vector2 from, Vector2 to, float thickness)
        {
            // Turns the bar's unit direction a quarter-turn and scales it to half the thickness,
            // so ±normal at both ends frames a quad of full width.
            Vector2 normal = new Vector2(-(to - from).normalized.y, (to - from).normalized.x) * (thickness * 0.5f);
            // The second bar is appended after the first, so its triangles must use indices offset
            // from the vertices already present.
            int start = vh.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = from + normal;
            vh.AddVert(vertex);
            vertex.position = to + normal;
            vh.AddVert(vertex);
            vertex.position = to - normal;
            vh.AddVert(vertex);
            vertex.position = from - normal;
            vh.AddVert(vertex);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }
    }
}
