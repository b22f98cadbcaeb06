/*
 * Builds UI from Resources prefabs for the update screens: LoadPrefabFromResources makes a named
 * copy, then AddChild hangs it under a parent, as UIMsgBoxForm.Open does under "UIRoot".
 */
using UnityEngine;

namespace Selrifen.Update
{
    public static class UpdateCenter
    {
        // A new instance of the Resources prefab at path, named name; null when it is missing.
        public static GameObject LoadPrefabFromResources(string path, string name)
        {
            var prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                Debug.LogError("prefab not found: " + path);
                return null;
            }
            var go = (GameObject)Object.Instantiate(prefab);
            go.name = name;
            return go;
        }

        public static void AddChild(GameObject parent, GameObject child)
        {
            // A null parent (no "UIRoot" found) or null child (a failed load) leaves everything
            // unchanged.
            if (parent != null && child != null)
            {
                // Passing false keeps the child's local placement rather than its world one.
                child.transform.SetParent(parent.transform, false);
                child.layer = parent.layer;
            }
        }
    }
}
