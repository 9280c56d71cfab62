/*
 * Diffs two objects by reflection, walking both graphs side by side and collecting changed simple
 * values into a flat map keyed by path. Properties are named by SyncProperty, then JsonProperty,
 * then the CLR name, and list elements are compared by index. A reference-equality visited set
 * stops cycles, and TimestampsDelta values are never compared.
 */
using Newtonsoft.Json;
using quaritor.Neptune.Sync.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace quaritor.Neptune.Sync.Delta
{
    public static class ObjectDiffer
    {
        /// <summary>
        /// Hashes by object identity, so two equal but distinct objects count as separate entries
        /// and any Equals override on subject types is never called.
        /// </summary>
        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return obj == null ? 0 : RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Keys are paths such as name, child.name or items[0].name, each mapped to the right-hand
        /// value. With left null and activation on, right is compared to a new empty instance, so
        /// an object whose Name is "a" yields {"name": "a"} when name is its sync name.
        /// </summary>
        public static Dictionary<string, object> GetDifferences(object left, object right, bool activateComplexType = true)
        {
            var differences = new Dictionary<string, object>();
            var visited = new HashSet<object>(new ReferenceEqualityComparer());

            if (left == null)
            {
                left = ActivateComplexType(right?.GetType(), activateComplexType);
            }

            CompareObjects(left, right, "", differences, visited, activateComplexType);

            return differences;
        }

        static void CompareObjects(object left, object right, string currentPath, Dictionary<string, object> differences, HashSet<object> visited, bool activateComplexType = true)
        {
            if (left == null && right == null)
            {
                return;
            }

            // A value that became null is tracked by its old object, so null never enters the set.
            if (visited.Contains(right ?? left))
            {
                // An object reached a second time, by any path, is skipped, so a shared reference
                // is reported only at its first path.
                return;
            }

            // Skipping here keeps the UnixTimeStamps maps out of every diff.
            if(left is TimestampsDelta || right is TimestampsDelta) return;

            var objType = right?.GetType() ?? left?.GetType();

            if (IsSimpleType(objType))
            {
                // object.Equals compares boxed values by value, so two ints of 5 match; a simple
                // value that changed to null is recorded as null.
                if (Equals(right, left)) return;

                // Drops the leading dot of a top-level property path; a top-level simple value
                // keeps its empty path.
                if (currentPath.StartsWith(".")) currentPath = currentPath.Substring(1);  

                differences[currentPath] = right;
                return;
            }

            // Simple values never reach this point, so only reference-type nodes take part in
            // cycle detection.
            visited.Add(right ?? left);

            if (right is System.Collections.IEnumerable rightList && !(right is string))
            {
                // The right side decides list handling; a left side that is not a list is treated
                // as empty, so every right element is reported.
                var leftList = left as System.Collections.IEnumerable;

                var leftItems = (left is System.Collections.IEnumerable l) ? l.Cast<object>().ToList() : new List<object>();
                var rightItems = (rightList != null) ? rightList.Cast<object>().ToList() : new List<object>();

                // Example: left [1,2] and right [1,3,4] record items[1]=3 and items[2]=4; when
                // right is shorter, each index it lacks is recorded as null.
                var maxLength = Math.Max(leftItems.Count, rightItems.Count);

                
                for (int i = 0; i < maxLength; i++)
                {
                    var leftItem = (leftItems != null && i < leftItems.Count) ? leftItems[i] : null;
                    var rightItem = (rightItems != null && i < rightItems.Count) ? rightItems[i] : null;

                    CompareObjects(leftItem, rightItem, $"{currentPath}[{i}]", differences, visited);
                }
            }
            else
            {
                // Properties come from the right side's runtime type, or from left's when right is
                // null.
                foreach (var prop in objType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var leftValue = left != null ? prop.GetValue(left) : null;
                    var rightValue = right != null ? prop.GetValue(right) : null;

                    var propertyName = GetPropertyName(prop);

                    CompareObjects(leftValue, rightValue, currentPath + "." + propertyName, differences, visited, activateComplexType);
                }
            }
        }

        /// <summary>
        /// Example: a property with SyncProperty "a" and JsonProperty "b" is named a; with only
        /// JsonProperty "b" it is named b.
        /// </summary>
        public static string GetPropertyName(PropertyInfo prop)
        {

            var jsonProperty = prop.GetCustomAttribute<JsonPropertyAttribute>(true);
            var syncProperty = prop.GetCustomAttribute<SyncPropertyAttribute>(true);

            var syncName = syncProperty?.Name;
            var jsonName = jsonProperty?.PropertyName;

            return syncName ?? jsonName ?? prop.Name;
        }

        /// <summary>
        /// Nullable&lt;T&gt; is unwrapped, so int? counts as simple just like int.
        /// </summary>
        static bool IsSimpleType(Type type)
        {
            if (type == null) return false;

            // Check if the type is a nullable value type
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return IsSimpleType(type.GetGenericArguments()[0]);
            }

            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                 || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                 || type == typeof(Guid);
        }

        /// <summary>
        /// Empty arrays and lists are built directly; any other type goes to
        /// Activator.CreateInstance, which needs a public parameterless constructor or throws.
        /// </summary>
        static object ActivateComplexType(Type type, bool activateComplexType = true)
        {

            if (!activateComplexType) return null;

            if (IsSimpleType(type) || type == null)
            {
                return null;
            }

            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }

            if (type.IsGenericType)
            {
                var genericTypeDefinition = type.GetGenericTypeDefinition();
                if (genericTypeDefinition == typeof(List<>))
                {
                    var genericArguments = type.GetGenericArguments();
                    var listType = typeof(List<>).MakeGenericType(genericArguments);
                    return Activator.CreateInstance(listType);
                }
            }

            // Default to creating an instance of the type
            return Activator.CreateInstance(type);
        }
    }
}
