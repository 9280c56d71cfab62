using UnityEngine;

internal static class DestroyHelper
{
    internal static void Destroy(Object @object)
    {
        #if UNITY_EDITOR
        GameObject.DestroyImmediate(@object);
        #else
        GameObject.Destroy(@object);
        #endif
    }
}
