namespace QUARAREL.Common.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads hex digit pairs, so "34f354" gives 34 F3 54.
        /// </summary>
        public static byte[] ToByteArray(this string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
