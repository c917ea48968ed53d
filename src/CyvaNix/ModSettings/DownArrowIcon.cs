/*
 * Fills the rect with a solid downward triangle in the graphic's colour, joining the two top
 * corners to the bottom centre.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyvaNix.ModSettings
{
    internal sealed class DownArrowIcon : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = new Vector2(rect.xMin, rect.yMax);
            vh.AddVert(vertex);
            vertex.position = new Vector2(rect.xMax, rect.yMax);
            vh.AddVert(vertex);
            vertex.position = new Vector2(rect.center.x, rect.yMin);
            vh.AddVert(vertex);
            // The indices start at 0 because the helper was just cleared.
            vh.AddTriangle(0, 1, 2);
        }
    }
}
