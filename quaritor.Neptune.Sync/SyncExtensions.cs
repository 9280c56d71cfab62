/*
 * Thin wrappers over Newtonsoft.Json for serializing and deserializing objects, plus a conversion
 * from DateTime to Unix seconds.
 */
using System;
using Newtonsoft.Json;

namespace quaritor.Neptune.Sync
{
    public static class ObjectJsonExtension
    {
        public static string Jsonify (this object obj, bool pretty = false)
        {
            return JsonConvert.SerializeObject(obj, pretty ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T> (this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static object FromJson(this string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }
    }

    public static class DateTimeExtension
    {
        public static long ToUnixTime(this DateTime dt)
        {
            // DateTimeOffset(dt) takes its offset from dt.Kind. Utc gives offset zero, while Local
            // and Unspecified use the local zone, so an Unspecified value is read as local time.
            return new DateTimeOffset(dt).ToUnixTimeSeconds();
        }
    }
}
