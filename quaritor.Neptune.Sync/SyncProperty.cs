/*
 * Gives the sync name of a property or field: the SyncPropertyAttribute's Name, or the member's
 * own name when the attribute or its Name is missing.
 */
using System.Reflection;

namespace quaritor.Neptune.Sync
{
    public class SyncProperty
    {
        public static string GetSyncPropertyName(PropertyInfo info)
        {
            return info.GetCustomAttribute<SyncPropertyAttribute>()?.Name ?? info.Name;
        }

        public static string GetSyncPropertyName(FieldInfo info)
        {
            return info.GetCustomAttribute<SyncPropertyAttribute>()?.Name ?? info.Name;
        }
    }
}
