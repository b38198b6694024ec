// Replacement of the host framework's string helpers.
using System.Globalization;

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        public static T Parse<T>(this string value) => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace IDEA.Utilities
{
    public static class StringUtilities
    {
        /// <summary>
        /// With lowestFirst the last two digits give the first byte, so "1234" gives {0x34, 0x12}.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex, bool lowestFirst)
        {
            byte[] bytes = Convert.FromHexString(hex.Length % 2 == 0 ? hex : "0" + hex);
            if (lowestFirst)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
