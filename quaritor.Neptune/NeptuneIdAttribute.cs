/*
 * Marks an object's id property and reads or writes it through reflection. Value returns the
 * marked property's value only when it is a string, and an empty string otherwise or when no
 * property is marked. SetValue does nothing when no property is marked.
 */
using System;

namespace quaritor.Neptune
{
    public class NeptuneIdAttribute : Attribute
    {
        public NeptuneIdAttribute()
        {
        }

        public static string Value(object item)
        {
            return ReflectionTools.GetPropertyWithAttribute<NeptuneIdAttribute>(item)?.GetValue(item) as string
                   ?? string.Empty;
        }
    }

    public class NeptuneId
    {
        public static string Value(object item)
        {
            return ReflectionTools.GetPropertyWithAttribute<NeptuneIdAttribute>(item)?.GetValue(item) as string
                   ?? string.Empty;
        }

        public static void SetValue(object item, string value)
        {
            var prop = ReflectionTools.GetPropertyWithAttribute<NeptuneIdAttribute>(item);
            prop?.SetValue(item, value);
        }
    }
}
