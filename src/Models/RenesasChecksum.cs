using RenesasManager.Helpers;
using System.Text.RegularExpressions;

namespace RenesasManager.Models
{
	/// <summary>
	/// Holds the checksums of each memory area as parsed from FPX replies. Each area and the total
	/// stay at -1 until their own reply is parsed.
	/// </summary>
	public class RenesasChecksum
	{
		/// <summary>
		/// Groups.Count includes the whole-match group 0, so the three captures (start, end,
		/// checksum) give 4.
		/// </summary>
		const int ChecksumGroupCount = 4;
		/// <summary>
		/// The total pattern has one capture, so the whole match plus that capture give 2.
		/// </summary>
		const int TotalChecksumGroupCount = 2;

		internal readonly Regex CodeFlashInfoRegex;
		internal readonly Regex UserBootInfoRegex;
		internal readonly Regex DataFlashInfoRegex;
		internal readonly Regex TotalChecksumRegex;

		/// <summary>
		/// Code Flash area parameters.
		/// </summary>
		public RenesasChecksumValue CodeFlashChecksum { get; set; }

		/// <summary>
		/// User Boot area parameters.
		/// </summary>
		public RenesasChecksumValue UserBootAreaChecksum { get; set; }

		/// <summary>
		/// Data Flash area parameters.
		/// </summary>
		public RenesasChecksumValue DataFlashChecksum { get; set; }

		/// <summary>
		/// The Total Checksum of the Memory.
		/// </summary>
		public int TotalChecksum { get; set; }

		/// <summary>
		///  	Initialize a new instance of RenesasChecksum class.
		/// </summary>
		public RenesasChecksum()
		{
			CodeFlashChecksum = new RenesasChecksumValue();
			UserBootAreaChecksum = new RenesasChecksumValue();
			DataFlashChecksum = new RenesasChecksumValue();
			TotalChecksum = -1;

			// The label sits in a lookbehind, so it is not part of the match. For example, "Code
			// Flash 1: 00000000-0003FFFF = 1A2B" captures 00000000, 0003FFFF and 1A2B. The area
			// digit is optional.
			CodeFlashInfoRegex = new Regex("(?:(?<=[Cc]ode\\s[Ff]lash\\s*\\d?\\s*:\\s?)([0-9A-Fa-f]+)(?:-?)([0-9A-Fa-f]+)(?:\\s*=\\s*)([0-9A-Fa-f]+))", RegexOptions.Compiled);
			// Unlike Code Flash, this label and the Data Flash label need at least one whitespace
			// after the name. So "User Boot Area :" matches, but "User Boot Area:" does not.
			UserBootInfoRegex = new Regex("(?:(?<=[Uu]ser\\s[Bb]oot\\s[Aa]rea\\s\\d?\\s*:\\s?)([0-9A-Fa-f]+)(?:-?)([0-9A-Fa-f]+)(?:\\s*=\\s*)([0-9A-Fa-f]+))", RegexOptions.Compiled);
			DataFlashInfoRegex = new Regex("(?:(?<=[Dd]ata\\s[Ff]lash\\s\\d?\\s*:\\s?)([0-9A-Fa-f]+)(?:-?)([0-9A-Fa-f]+)(?:\\s*=\\s*)([0-9A-Fa-f]+))", RegexOptions.Compiled);
			// For example, "Checksum Total : 00ABCDEF" captures 00ABCDEF.
			TotalChecksumRegex = new Regex("(?:(?<=[Cc]hecksum\\s[Tt]otal\\s\\d?\\s*:\\s?)([0-9A-Fa-f]+))", RegexOptions.Compiled);
		}
		/// <summary>
		/// Returns System.String that represents the RenesasChecksum.
		/// </summary>
		/// <returns>System.String that represents the RenesasChecksum.</returns>
		public override string ToString()
			=> $"Code Flash Chks: {CodeFlashChecksum}\r\n" +
				$"User Boot Chks : {UserBootAreaChecksum}\r\n" +
				$"Data Flash Chks: {DataFlashChecksum}\r\n" +
				$"Total Checksum : {TotalChecksum}";
		#region Static functions
		/// <summary>
		/// Gets the Code Flash Memory area and Checksum.
		/// </summary>
		/// <param name="response">The response from FPX.</param>
		/// <param name="fileChecksum">The RenesasChecksum object.</param>
		internal static void GetCodeFlashInfo(string response, RenesasChecksum fileChecksum)
		{
			// Only the first labelled occurrence in the response is used.
			var match = fileChecksum.CodeFlashInfoRegex.Match(response);
			if (match.Groups.Count != ChecksumGroupCount)
				throw new System.InvalidOperationException($"Could not get Checksum Code Flash from response '{response}'");

			// Overwrites the range and checksum of the existing CodeFlashChecksum instance in
			// place.
			fileChecksum.CodeFlashChecksum.Parse(match);
		}

		/// <summary>
		/// Gets the User Boot Memory area and Checksum.
		/// </summary>
		/// <param name="response">The response from FPX.</param>
		/// <param name="fileChecksum">The RenesasChecksum object.</param>
		internal static void GetUserBootInfo(string response, RenesasChecksum fileChecksum)
		{
			var match = fileChecksum.UserBootInfoRegex.Match(response);
			if (match.Groups.Count != ChecksumGroupCount)
				throw new System.InvalidOperationException($"Could not get Checksum User Boot from response '{response}'");

			fileChecksum.UserBootAreaChecksum.Parse(match);
		}

		/// <summary>
		/// Gets the Data Flash Memory area and Checksum.
		/// </summary>
		/// <param name="response">The response from FPX.</param>
		/// <param name="fileChecksum">The RenesasChecksum object.</param>
		internal static void GetDataFlashInfo(string response, RenesasChecksum fileChecksum)
		{
			var match = fileChecksum.DataFlashInfoRegex.Match(response);
			if (match.Groups.Count != ChecksumGroupCount)
				throw new System.InvalidOperationException($"Could not get Checksum Data Flash from response '{response}'");

			fileChecksum.DataFlashChecksum.Parse(match);
		}

		/// <summary>
		/// Gets the Total Checksum of the Memory Area.
		/// </summary>
		/// <param name="response">The response from FPX.</param>
		/// <param name="fileChecksum">The RenesasChecksum object.</param>
		internal static void GetTotalChecksum(string response, RenesasChecksum fileChecksum)
		{
			var match = fileChecksum.TotalChecksumRegex.Match(response);
			if (match.Groups.Count != TotalChecksumGroupCount)
				throw new System.InvalidOperationException($"Could not get Checksum Total from response '{response}'");

			// Group 0 holds only the hex digits because the label is matched by the lookbehind, so
			// here it equals group 1.
			fileChecksum.TotalChecksum = match.Groups[0].Value.HexToInt32();
		}
		#endregion "Static functions"
	}
}
