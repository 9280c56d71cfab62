/*
 * Finds a property that carries a given attribute, looking either on an object's runtime type or
 * on a Type passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune
{
    public class ReflectionTools
    {
        private Dictionary<Type, PropertyInfo> properties = new Dictionary<Type, PropertyInfo>();

        public static PropertyInfo GetPropertyWithAttribute<T>(object item) where T : Attribute
        {
            // GetProperties returns only public properties, and the first one that carries T is
            // chosen, or null if none does. When several carry T, which one wins depends on
            // reflection order, which is not guaranteed.
            return item.GetType()
                .GetProperties()
                .FirstOrDefault(p => p.GetCustomAttributes(typeof(T), true).Any());
        }

        public static PropertyInfo GetPropertyWithAttribute<T>(Type itemType) where T : Attribute
        {
            return itemType.GetProperties()
                .FirstOrDefault(p => p.GetCustomAttributes(typeof(T), true).Any());
        }

        public static object GetPropertyValueWithAttribute<T>(object item) where T : Attribute
        {
            // Returns null when no property carries T.
            return GetPropertyWithAttribute<T>(item)?.GetValue(item);
        }
    }
}
