/*
 * Holds two process-wide tables keyed by type, one of member infos and one of member names, shared
 * by every caller.
 */
using System.Collections.Generic;
using System.Reflection;

namespace quaritor.Neptune.Sync.Delta
{
    public static class TypeOpCache
    {
        public static Dictionary<System.Type, HashSet<MemberInfo>> SyncIgnoreMembers = new Dictionary<System.Type, HashSet<MemberInfo>>();
        public static Dictionary<System.Type, HashSet<string>> SyncIgnoreNames = new Dictionary<System.Type, HashSet<string>>();
    }
}
