/*
 * Declares marker attributes for sync parent/child links and for ignored members, plus a
 * reflection helper that maps a type or member to the name used for sync. Each lookup reads the
 * relevant attribute, inherited ones included, and falls back to the CLR name when the attribute
 * or its Name is absent. The id lookup also rejects a type that has more than one id marker.
 */
using System;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune.Sync
{
    [AttributeUsage( AttributeTargets.Class)]
    public class SyncChildAttribute : Attribute
    {
        public Type ParentType { get; }
    }

    [AttributeUsage( AttributeTargets.Class )]
    public class SyncParentAttribute : Attribute
    {
        public Type[] ChildTypes { get; }
    }

    [AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
    public class SyncIgnoreAttribute : Attribute
    {
    }

    public static class ReflectionLib
    {
        public static string GetSyncClassName<T>()
        {
            // Returns the SyncClass attribute's Name when there is one. Otherwise it returns the
            // bare type name, so a class Note with no attribute gives "Note".
            return GetSyncClassType<T>()?.Name ?? typeof(T).Name;
        }

        public static string GetSyncClassName(Type type)
        {
            return GetSyncClassType(type)?.Name ?? type.Name;
        }

        public static SyncClass GetSyncClassType<T>()
        {
            return typeof(T).GetCustomAttributes(typeof(SyncClass), true).FirstOrDefault() as SyncClass;
        }
        public static SyncClass GetSyncClassType(Type type)
        {
            return type.GetCustomAttributes(typeof(SyncClass), true).FirstOrDefault() as SyncClass;
        }

        public static SyncIdAttribute GetSyncIdAttribute(Type type)
        {
            // Scans only public and non-public instance members, so a static id member is never
            // found. Each matching member contributes its first SyncIdAttribute.
            var attributes = type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(x => x.GetCustomAttributes(typeof(SyncIdAttribute), true).Any())
                .Select(x => x.GetCustomAttributes(typeof(SyncIdAttribute), true).FirstOrDefault()).ToArray();
            
            // Two marked members would make the id ambiguous, so this throws instead of choosing
            // one. When no member is marked, the method returns null.
            if(attributes.Length > 1)
            {
                throw new Exception($"Multiple SyncIdAttributes found on {type}");
            }

            return attributes.FirstOrDefault() as SyncIdAttribute;
        }

        public static MemberInfo GetAttributeMemberInfo<TAttribute>(Type type) where TAttribute : Attribute
        {
            // Returns the first property or field that carries TAttribute, in the order GetMembers
            // yields them, or null when none does.
            return type.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(m =>
                   m.MemberType == MemberTypes.Property || m.MemberType == MemberTypes.Field)
                   .FirstOrDefault(m => m.IsDefined(typeof(TAttribute), true));
        }

        public static string GetSyncTargetName(MemberInfo member)
        {
            return GetSyncTargetAttribute(member)?.Name ?? member.Name;
        }

        public static SyncPropertyAttribute GetSyncTargetAttribute(MemberInfo member)
        {
            // A null member gives a null attribute instead of an exception.
            if(member == null){ return null; }
            return member.GetCustomAttributes(typeof(SyncPropertyAttribute), true).FirstOrDefault() as SyncPropertyAttribute;
        }

        public static string GetSyncTargetName<T>(string member)
        {
            // GetMember with a single name argument only looks at public members, and the first
            // match is used.
            return GetSyncTargetName( typeof(T).GetMember( member ).FirstOrDefault( ) );
        }
    }
}
