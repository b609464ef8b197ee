// Stand-in for Valheim's Utils helpers (assembly_valheim).
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    // The stand-in LODGroup keeps no renderer levels, so there is nothing to take the object out of.
    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject gameObject) { }
}
