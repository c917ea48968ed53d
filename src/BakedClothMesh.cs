using UnityEngine;

namespace BodyReplacer
{
    // Marks a skinned mesh whose cloth was baked into the mesh itself. It owns its copy of the mesh,
    // which is destroyed along with it.
    internal sealed class BakedClothMesh : MonoBehaviour
    {
        public Mesh Mesh;
        public float Breast = -1, Butt = -1, Muscle = -1;
        /// <summary>
        /// Unity's bool test skips a mesh that is missing or already destroyed.
        /// </summary>
        private void OnDestroy() { if (Mesh) Destroy(Mesh); }
    }
}
