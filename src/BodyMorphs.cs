using UnityEngine;

namespace BodyReplacer
{
    // Blend shape weights for breast and buttock size. A positive breast size drives the bigger shape,
    // a negative one the smaller; the buttock shape runs from 0 at -100 to 100 at 100.
    public static class BodyMorphs
    {
        public static Vector3 Weights(float breast, float butt)
        {
            breast = Mathf.Clamp(breast, -100, 100);
            // Breast -30 and butt 20 give (0, 30, 60); at most one breast shape is nonzero.
            return new Vector3(Mathf.Max(0f, breast), Mathf.Max(0f, -breast), (Mathf.Clamp(butt, -100, 100) + 100f) * 0.5f);
        }

        public static void Apply(SkinnedMeshRenderer r, Appearance a)
        {
            Vector3 w = Weights(a.BreastSize, a.ButtSize);
            Set(r, "breast_bigger", w.x);
            Set(r, "breast_smaller", w.y);
            Set(r, "butt_bigger", w.z);
        }

        private static void Set(SkinnedMeshRenderer r, string name, float value)
        {
            // A mesh without this shape gets index -1 and is left unchanged.
            int i = r.sharedMesh.GetBlendShapeIndex(name);
            if (i >= 0) r.SetBlendShapeWeight(i, value);
        }
    }
}
