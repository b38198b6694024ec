namespace RenesasManager.Enums
{
	/// <summary>
	/// Command words for the FPX programmer. The programmer accepts only the exact spelling, so a
	/// value cannot be renamed freely. cmdPowerOff is the only entry that already includes an
	/// argument.
	/// </summary>
	internal class FPXCommands
	{
		#region Value Commands
		/**************** Flash API function Commands *************************/
		/* Download Command ***********************/
		/// <summary>
		/// Sent to obtain the state of the target MCU and select the communication baud rate.
		/// </summary>
		public const string cmdBaudrate = "brt";

		/// <summary>
		/// Sends forced data or commands to the target device.
		/// </summary>
		public const string cmdDeviceConfig = "conf";

		/// <summary>
		/// Downloads a parameter file that contains memory information about the target device, specified filename is paste to FPX
		/// </summary>
		public const string cmdDownloadPrm = "downprm";

		/// <summary>
		/// Downloads programming and erasure conditions, such as the information specified in the Memory Tab area of the FPD Window. 
		/// Download data does not include memory information about the target device.
		/// </summary>
		public const string cmdDownSet = "downset";
		/* SView Command **************************/

		/// <summary>
		/// Renesas FTP gets checksum for each memory area and total
		/// </summary>
		public const string cmdFileChecksum = "fcks";

		/// <summary>
		/// Displays a list of the files in the specified directory. If *.* is set as the file name, display a list of files stored in the current directory.
		/// </summary>
		public const string cmdFiles = "files";

		/// <summary>
		/// Reads a target device using Intel hex upload format and saves it in a disk file, specified filename is paste to FPX
		/// </summary>
		public const string cmdUploadHex = "hex";

		/// <summary>
		/// Downloads a HEX file to the buffer, specified filename is paste to FPX
		/// </summary>
		public const string cmdDownload = "lod"; //FPX download command name was changed for "lod", older FPX version uses "load"

		/// <summary>
		/// Gets the Parameter Information from FPX
		/// </summary>
		public const string cmdParameterInfo = "prm";

		/// <summary>
		/// Judges whether the buffer contains program data for programming to the relevant MCU and displays the results.
		/// </summary>
		public const string cmdProgramArea = "progarea";

		/// <summary>
		/// Checks the communication status with the programmer.
		/// </summary>
		public const string cmdSelfTest = "selftest";

		/// <summary>
		/// Reads a target device using Motorola SREC upload format and saves it in a disk file, specified filename is paste to FPX
		/// </summary>
		public const string cmdUploadSREC = "srec";

		/// <summary>
		/// Checks to see if the terminal is a target FPX box, turns power on or off, or performs a pin check.
		/// </summary>
		public const string cmdTRC = "trc";

		/// <summary>
		/// Uploads a parameter file used by FPX, specified filename is paste to FPX
		/// </summary>
		public const string cmdUploadPRM = "upprm";

		/// <summary>
		/// Uploads programming and erasure conditions, such as the information specified in the Memory Tab area of the FPD Window, specified filename is paste to FPX
		/// </summary>
		public const string cmdUploadEsf = "upset";

		/* Execution Command **********************/
		/// <summary>
		/// Executes a blank check of the target device, execution results are stored to the FPXResult attribute of <see cref="RenesasDevice"/>
		/// </summary>
		public const string cmdBlankCheck = "bln";

		/// <summary>
		/// Establishes a connection with the target MCU.
		/// </summary>
		public const string cmdCon = "con";

		/// <summary>
		/// Disconnects from the target MCU.
		/// </summary>
		public const string cmdDcon = "dcon";

		/// <summary>
		/// Executes an empty check (verifying that the flash memory contents are all FFs).
		/// </summary>
		public const string cmdEPV = "epv";

		/// <summary>
		/// Erases the contents of memory.
		/// </summary>
		public const string cmdErase = "ers";

		/// <summary>
		/// Uses the contents of the buffer to program the target MCU flash memory.
		/// </summary>
		public const string cmdProgram = "prg";

		/// <summary>
		/// Reads memory from the MCU
		/// </summary>
		public const string cmdRead = "read";

		/// <summary>
		/// Configures MCU ID codes and security flags
		/// </summary>
		public const string cmdSecurity = "scf";

		/// <summary>
		/// Function removed on this FPX version
		/// </summary>
		public const string cmdSignature = "sig";

		/// <summary>
		/// Calculates a checksum of the target MCU memory that was read into the buffer.
		/// </summary>
		public const string cmdChecksum = "sum";

		/// <summary>
		/// Compares the contents of memory with the contents of the selected memory file.
		/// </summary>
		public const string cmdVerify = "vrf";

		/// <summary>
		/// Turn off power
		/// </summary>
		public const string cmdPowerOff = "pwr_off now"; // Must end with "now" to be accepted on FPX newer versions.

		/// <summary>
		/// Get FPX current version
		/// </summary>
		public const string cmdVer = "ver";
		#endregion "Value Commands"
	}
}
