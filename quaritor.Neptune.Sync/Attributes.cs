/*
 * Declares attributes that tag fields, properties and classes with names for syncing; the class
 * attribute also has static helpers that pass a type to ReflectionLib to get its sync class name.
 */
namespace quaritor.Neptune.Sync {

    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field)]
    public class SyncPropertyAttribute : System.Attribute {

        public string Name { get; }

        public SyncPropertyAttribute(string name) {
            Name = name;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field)]
    public class SyncIdAttribute : System.Attribute {

        public string Name { get; }

        /// <summary>
        /// The name is optional and stays null when omitted.
        /// </summary>
        public SyncIdAttribute(string name = null) {
            Name = name;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class SyncClass : System.Attribute {

        public string Name { get; }

        public SyncClass(string name = null) {
            Name = name;
        }

        /// <summary>
        /// Generic counterpart of the Type overload below; both only forward to ReflectionLib.
        /// </summary>
        public static string GetSyncClassName<T>() {
            return ReflectionLib.GetSyncClassName<T>();
        }

        public static string GetSyncClassName(System.Type type) {
            return ReflectionLib.GetSyncClassName(type);
        }
    }
}
