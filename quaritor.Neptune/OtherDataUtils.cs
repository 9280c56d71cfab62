/*
 * Returns the first array element of type T, skipping nulls, or T's default when none matches.
 */
namespace quaritor.Neptune
{
    public static class OtherDataUtils
    {
        public static T Get<T>(object[] objs)
        {
            foreach (var obj in objs)
            {
                if (obj is T)
                {
                    return (T) obj;
                }
            }
            return default(T);
        }
    }
}
