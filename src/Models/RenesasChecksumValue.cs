using System.Text.RegularExpressions;
using RenesasManager.Helpers;

namespace RenesasManager.Models
{
	/// <summary>
	/// Range and checksum of one memory area, together with the checksum's 16-bit negation. The
	/// parameterless constructor sets every value to -1.
	/// </summary>
	public class RenesasChecksumValue
	{
		/// <summary>
		/// Initializes a new instance of RenesasChecksumValue class.
		/// </summary>
		/// <param name="checksum">The Checksum value</param>
		/// <param name="checksumTwosCompliment">The Checksum's Two Compliment value</param>
		/// <param name="memoryArea">The MemoryArea object</param>
		public RenesasChecksumValue(int checksum, int checksumTwosCompliment, MemoryArea memoryArea)
		{
			Checksum = checksum;
			ChecksumTwosCompliment = checksumTwosCompliment;
			// The MemoryArea reference is kept, so SetMemoryArea changes the instance the caller
			// passed in.
			MemoryArea = memoryArea;
		}

		/// <summary>
		/// The Checksum value.
		/// </summary>
		public int Checksum { get; private set; }

		/// <summary>
		/// The Checksum's Two Compliment value.
		/// </summary>
		public int ChecksumTwosCompliment { get; private set; }

		/// <summary>
		/// The analyzed Memory Area.
		/// </summary>
		public MemoryArea MemoryArea { get; private set; }

		/// <summary>
		///  Initialize a new instance of RenesasChecksumValue class.
		/// </summary>
		public RenesasChecksumValue()
				: this(-1, -1, new MemoryArea())
		{ }

		/// <summary>
		/// Sets the Checksum Value
		/// </summary>
		/// <param name="value"></param>
		public void SetChecksumValue(int value)
		{
			Checksum = value;
			// Only the low 16 bits of value are negated, and the result stays unsigned. For
			// example, 0x1A2B gives 0xE5D5, 0x0001 gives 0xFFFF, and 0 gives 0.
			ChecksumTwosCompliment = (ushort)(0 - value);
		}

		/// <summary>
		/// Sets the Memory Area of this RenesasChecksumValue.
		/// </summary>
		/// <param name="start">The Start of the Memory Area.</param>
		/// <param name="end">The End of the Memory Area.</param>
		public void SetMemoryArea(int start, int end)
		{
			MemoryArea.StartAddress = start;
			MemoryArea.EndAddress = end;
		}

		/// <summary>
		/// Compares the checksum value the argument canonical value.
		/// </summary>
		/// <param name="value">The canonical value</param>
		/// <returns>True if equals to either the Checksum or the Two Compliment, else False.</returns>
		public bool CompareTo(uint value)
			=> this.Checksum == value || this.ChecksumTwosCompliment == value;

		/// <summary>
		/// Reads groups 1 to 3 as the start, end and checksum hex. All three are converted before
		/// anything is set, so a failing conversion leaves the previous values in place. A null
		/// match throws ArgumentNullException.
		/// </summary>
		public void Parse(Match match)
		{
			ArgumentNullException.ThrowIfNull(match, nameof(match));

			var start = match.Groups[1].Value.HexToInt32();
			var end = match.Groups[2].Value.HexToInt32();
			var chksum = match.Groups[3].Value.HexToInt32();

			this.SetMemoryArea(start, end);
			this.SetChecksumValue(chksum);
		}

		/// <summary>
		/// True returns the negated form set by SetChecksumValue.
		/// </summary>
		public int GetChecksum(bool isTwosCompliment)
			=> isTwosCompliment ? ChecksumTwosCompliment : Checksum;

		/// <summary>
		/// Returns a System.String that represents this Checksum Value instance.
		/// </summary>
		/// <returns>System.String that represents this Checksum Value instance.</returns>
		public override string ToString()
			=> $"{this.MemoryArea.StartAddress:X8}-{this.MemoryArea.EndAddress:X8} = (+)({Checksum:X8}), (-)({ChecksumTwosCompliment:X8})";
	}
}
