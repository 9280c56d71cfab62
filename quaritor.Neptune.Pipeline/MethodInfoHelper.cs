/*
 * Finds methods by reflection and caches some lookups. GetMethod takes the name of the single
 * method a behaviour type exposes and looks up an instance method of that name on a class, caching
 * the result per class and name in a shared concurrent dictionary. GetMethodWithAttribute selects
 * public methods carrying every required attribute type, optionally narrowed to those that also
 * carry an execution attribute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune.Pipeline
{
    // static reflection cache for method invoking 
    class MethodCacheItemKey : IEquatable<MethodCacheItemKey>
    {
        public Type ClassType { get; set; }
        public string MethodName { get; set; }
        public Type BehaviourType { get; set; }
        /// <summary>
        /// Value equality over all three fields, so two separately built keys find the same cache
        /// entry.
        /// </summary>
        public bool Equals(MethodCacheItemKey other)
        {
            return this.ClassType == other.ClassType && this.MethodName == other.MethodName && this.BehaviourType == other.BehaviourType;
        }

        public override bool Equals(object obj) => obj is MethodCacheItemKey other && Equals(other);

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-31 combination wrap on overflow instead of throwing
            // in a checked build; null fields hash as 0.
            unchecked
            {
                int hash = ClassType?.GetHashCode() ?? 0;
                hash = hash * 31 + (MethodName?.GetHashCode() ?? 0);
                hash = hash * 31 + (BehaviourType?.GetHashCode() ?? 0);
                return hash;
            }
        }
    } 
        
    public static class MethodInfoHelper
    {
        /// <summary>
        /// Shared across threads and never cleared; a lookup that found nothing is stored as null
        /// too, so it is not retried.
        /// </summary>
        static readonly ConcurrentDictionary<MethodCacheItemKey, MethodInfo> _methodCache =
            new ConcurrentDictionary<MethodCacheItemKey, MethodInfo>();
        
        public static string GetMethodName(Type behaviourType)
        {
            // For a class or struct, GetMethods also returns the public methods inherited from
            // object, so the count exceeds one; only an interface with exactly one public method
            // of its own passes.
            var methods = behaviourType.GetMethods();
            if(methods.Length == 0)
                throw new Exception($"No methods found in {behaviourType}");
            if(methods.Length > 1)
                throw new Exception($"Multiple methods found in {behaviourType}");
            return methods[0].Name;
        }
        
        public static MethodInfo GetMethod(Type classType, Type behaviourType)
        {
            var methodName = GetMethodName(behaviourType);

            // BehaviourType is left null, so entries are keyed by class and method name only, and
            // two behaviours with the same method name share one entry.
            var cacheKey = new MethodCacheItemKey()
                {ClassType = classType, MethodName = methodName, BehaviourType = null};

            var methodInfo = _methodCache.GetOrAdd(cacheKey, key =>
            {
                // Public and non-public instance methods are searched; no match yields null.
                return key.ClassType.GetMethod(key.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            });
                                                   
            return methodInfo;
        }
        
        /// <summary>
        /// The inner filter checks attributes declared directly on the method (inherit: false),
        /// while this one also accepts the execution attribute inherited from overridden base
        /// methods (inherit: true).
        /// </summary>
        public static List<MethodInfo> GetMethodWithAttribute(Type classType, Type executionAttribute, List<Type> requiredAttributeTypes)
        {
            // Find methods with ExecutionAttribute 
            return GetMethodWithAttribute(classType, requiredAttributeTypes)
                .Where(methodInfo => methodInfo.GetCustomAttributes(executionAttribute, inherit: true).Any()).ToList();
        }
        
        public static List<MethodInfo> GetMethodWithAttribute(Type classType, List<Type> requiredAttributeTypes)
        {
            // Only public methods, including inherited ones, are considered.
            MethodInfo[] methods = classType.GetMethods();

            List<MethodInfo> matchingMethods = new List<MethodInfo>();

            foreach (MethodInfo method in methods)
            {
                var attributes = method.GetCustomAttributes(inherit: false);

                // A required type matches any attribute of that type or derived from it; an empty
                // required list matches every public method.
                var methodAttributes = attributes.Select(attr => attr.GetType()).ToList();

                // Check if all required attributes match
                if (requiredAttributeTypes.All(requiredAttrType =>
                       methodAttributes.Any(attrType => requiredAttrType.IsAssignableFrom(attrType)))) // checks inheritance 
                {
                    matchingMethods.Add(method);
                }
            }

            return matchingMethods;
        }
    }
}
