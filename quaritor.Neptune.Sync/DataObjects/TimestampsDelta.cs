/*
 * Maps each sync member name to a Unix timestamp. A merge keeps the newer value for each key, and
 * a factory seeds one entry for every public property and field of a type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using quaritor.Neptune.Sync.DataObjects;

namespace quaritor.Neptune.Sync.DataObjects
{
    public class TimestampsDelta : Dictionary<string, long>
    {
        public TimestampsDelta Merge(TimestampsDelta other)
        {
            return Merge(this, other);
        }

        /// <summary>
        /// Builds a new map and leaves both inputs untouched; the larger value wins for shared
        /// keys, and keys found on only one side pass through. Example: left {a:5,b:2} and right
        /// {a:3,c:7} give {a:5,b:2,c:7}.
        /// </summary>
        public static TimestampsDelta Merge(TimestampsDelta left, TimestampsDelta right)
        {
            var returnMerge = new TimestampsDelta();

            foreach (var item in left)
            {
                if (right.TryGetValue(item.Key, out var rightValue))
                {
                    returnMerge[item.Key] = item.Value > rightValue ? item.Value : rightValue;
                }
                else
                {
                    returnMerge[item.Key] = item.Value;
                }
            }

            foreach (var item in right)
            {
                // Keys present in left were already handled by the first loop, so only right-only
                // keys are copied here.
                if (!left.ContainsKey(item.Key))
                {
                    returnMerge[item.Key] = item.Value;
                }
            }

            return returnMerge;
        }

        public static TimestampsDelta Create<T>(long ts)
        {
            return Create(typeof(T), ts);
        }

        /// <summary>
        /// The default long.MinValue loses to any real timestamp in Merge. Dictionary.Add throws
        /// ArgumentException if two members map to the same sync name.
        /// </summary>
        public static TimestampsDelta Create(Type subjectType, long ts = long.MinValue)
        {
            var returnValue = new TimestampsDelta();

            var properties = subjectType.GetProperties();

            foreach (var p in properties)
            {
                 returnValue.Add(p.GetSyncPropertyName(), ts);
            }

            var fields = subjectType.GetFields();
            foreach (var f in fields)
            {
                returnValue.Add(f.GetSyncPropertyName(), ts);
            }

            return returnValue;
        }
    }
}
