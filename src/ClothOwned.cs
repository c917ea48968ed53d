/*
 * Ties objects to a cloth. Add attaches one ClothOwned to the cloth on first use and records each
 * object. Destroying the cloth then destroys every recorded object that is still alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BodyReplacer;

// Destroys the objects that belong to a cloth together with it.
internal sealed class ClothOwned : MonoBehaviour
{
    private readonly List<GameObject> owned = new();

    internal static void Add(GameObject cloth, GameObject other)
    {
        if (!cloth.TryGetComponent<ClothOwned>(out var list))
        {
            list = cloth.AddComponent<ClothOwned>();
        }
        list.owned.Add(other);
    }

    private void OnDestroy()
    {
        foreach (var item in owned)
        {
            if (item)
            {
                Destroy(item);
            }
        }
    }
}
