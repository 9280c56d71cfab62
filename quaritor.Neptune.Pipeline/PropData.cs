/*
 * Stores values in a dictionary keyed by their type's short name, so each type name holds at most
 * one value, and declares the context contract exposing it.
 */
using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    public class PropData : Dictionary<string, object>
    {
        public PropData() {}

        public PropData(params object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Uses the runtime type, while Set and Get use the generic type, so a derived
                // instance added here is not found by Get of its base type.
                this[values[i].GetType().Name] = values[i];
            }
        }

        public void Set<T>(T value) => this[typeof(T).Name] = value;

        public T Get<T>() => (T)this[typeof(T).Name];

        public bool TryGet<T>(out T value)
        {
            if (ContainsKey(typeof(T).Name))
            {
                value = Get<T>();
                return true;
            }

            value = default(T);
            return false;
        }
    }

    public interface IContext
    {
        PropData PropData { get; set; }
    }
}
