/*
 * Turns a hex string into an int by summing its bytes little-endian, with byte i shifted 8*i bits.
 */
namespace RenesasManager.Helpers
{
	internal static class Int32Helpers
	{
		internal static int HexToInt32(this string hexValue)
		{
			var bytes = IDEA.Utilities.StringUtilities.HexStringToByteArray(hexValue, true);
			int result = 0;
			for (int i = 0; i < bytes.Length; i++)
				result += bytes[i] << (8 * i);
			return result;
		}
	}
}
