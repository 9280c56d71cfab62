/*
 * Resolves the name of the member that identifies a sync object, based on where the
 * SyncIdAttribute is placed.
 */
using System;
using System.Reflection;

namespace quaritor.Neptune.Sync
{
    public class SyncId
    {
        public static string GetSyncIdName<T>()
        {
            return GetSyncIdName(typeof(T));
        }
        /// <summary>
	    /// Get the sync id
	    /// </summary>
	    /// <returns></returns>
        public static string GetSyncIdName(Type type)
        {
            var attribute = ReflectionLib.GetSyncIdAttribute(type);
            // An attribute with a non-empty Name wins. An attribute with an empty Name falls back
            // to the marked member's own name. A type with no marked member throws, and two marked
            // members already throw inside GetSyncIdAttribute.
            if(string.IsNullOrEmpty(attribute?.Name))
            {
                MemberInfo member = ReflectionLib.GetAttributeMemberInfo<SyncIdAttribute>(type);

                if( member != null )
                {
                    return member.Name;
                }
                else
                {
                    throw new Exception($"No SyncIdAttribute found on {type}");
                }
            }
            return attribute.Name;
        }
    }
}
