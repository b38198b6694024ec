/*
 * Translates numeric error codes into readable texts about the programmer, the target MCU and the
 * link between them. The static constructor builds the lookup table once, before the first use of
 * GetErrorMessage, so callers only ever read a complete table. Codes are sparse and run from 0x01
 * to 0x33E. Any code without an entry makes GetErrorMessage throw instead of returning a default
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenesasManager.Devices
{
	internal static class ErrorMessages
	{
		/// <summary>
		/// Keyed by the raw code. Only FillDictionary writes to it, and every later access just
		/// reads it.
		/// </summary>
		private static Dictionary<uint, string> ErrorMessagesDict;
		/// <summary>
		/// Runs once, before any member is used. If it throws, for example on a repeated key, the
		/// type stays unusable and later calls fail with TypeInitializationException.
		/// </summary>
		static ErrorMessages()
		{
			// The dictionary must exist before FillDictionary runs, since each Add writes into
			// this field.
			ErrorMessagesDict = [];
			FillDictionary();
		}

		/// <summary>
		/// Each code may be added only once, because Dictionary.Add throws on a duplicate key and
		/// that would abort the static constructor.
		/// </summary>
		private static void FillDictionary()
		{
			ErrorMessagesDict.Add(0x01, "Invalid PRM data. The parameter file may include invalid data, or the file may be defective.");
			// The 'con' command named here is the same text as FPXCommands.cmdCon.
			ErrorMessagesDict.Add(0x02, "Not connected. Execute a ‘con’ command before the command causing this error.");
			ErrorMessagesDict.Add(0x04, "The target device is not connected or is not responding. Check the connection between the target device and the Programmer.");
			ErrorMessagesDict.Add(0x05, "Not supported.");
			ErrorMessagesDict.Add(0x06, "Command aborted.");
			ErrorMessagesDict.Add(0x08, "Parameter error.");
			ErrorMessagesDict.Add(0x09, "HEX file error.");
			// 0x0C and 0x0E carry the same explanation after their titles and differ only in the
			// failed step they name.
			ErrorMessagesDict.Add(0x0C, "Sync Fail. Cannot establish connection to the target MCU. The cause may be a wrong connection between the MCU and the Programmer, bad socket contacts or the oscillator not operating.");
			ErrorMessagesDict.Add(0x0D, "The address given in the command exceeds the address range of the MCU.");
			ErrorMessagesDict.Add(0x0E, "RDY Detect Fail. Cannot establish connection to the target MCU. The cause may be a wrong connection between the MCU and the Programmer, bad socket contacts or the oscillator not operating.");
			ErrorMessagesDict.Add(0x0F, "Check if the oscillator frequency is allowed. If yes, please contact a Renesas Electronics sales representative or distributor.");
			ErrorMessagesDict.Add(0x10, "An unsupported baud rate was specified. Please consult the user’s manual of the MCU and specify supported baud rate.");
			ErrorMessagesDict.Add(0x11, "ID code check error.");
			ErrorMessagesDict.Add(0x12, "Lockbits Disable Error.");
			ErrorMessagesDict.Add(0x13, "Lockbits Enable Error.");
			ErrorMessagesDict.Add(0x14, "Invalid Signature ID.");
			ErrorMessagesDict.Add(0x15, "Invalid Signature Code.");
			ErrorMessagesDict.Add(0x16, "Invalid Signature Function.");
			ErrorMessagesDict.Add(0x17, "Invalid Signature Address.");
			ErrorMessagesDict.Add(0x18, "Invalid Device Name.");
			ErrorMessagesDict.Add(0x1A, "Invalid Device/Firmware Version.");
			ErrorMessagesDict.Add(0x1B, "Unknown Signature.");
			ErrorMessagesDict.Add(0x1D, "Invalid Device Info.");
			ErrorMessagesDict.Add(0x22, "Endian Info Error.");
			ErrorMessagesDict.Add(0x28, "Erase Timeout.");
			ErrorMessagesDict.Add(0x29, "Erase Failure. The MCU may be damaged.");
			ErrorMessagesDict.Add(0x2A, "Erase Time Exceeded. The MCU may be damaged.");
			ErrorMessagesDict.Add(0x2B, "Erase Timeset Error.");
			ErrorMessagesDict.Add(0x32, "Blank Timeout.");
			ErrorMessagesDict.Add(0x33, "Blank Check Failed. The MCU is not empty.");
			ErrorMessagesDict.Add(0x46, "Write Timeout.");
			ErrorMessagesDict.Add(0x47, "Write Failed. Either the MCU was not blank before writing or the MCU may be damaged.");
			ErrorMessagesDict.Add(0x49, "Write Timeset Error. The parameter file may contain invalid data.");
			ErrorMessagesDict.Add(0x4A, "No Program Data. The operation area contains no valid data for the program file.");
			ErrorMessagesDict.Add(0x4B, "No Flash Option. The flash option settings have not been specified.");
			ErrorMessagesDict.Add(0x50, "Verify Timeout.");
			ErrorMessagesDict.Add(0x51, "Verify Failed. The data of flash memory in the target MCU are not the same as those in the Programmer.");
			ErrorMessagesDict.Add(0x5A, "IVerify Timeout.");
			ErrorMessagesDict.Add(0x5B, "IVerify Failed.");
			ErrorMessagesDict.Add(0x5C, "VGT Communication Error.");
			ErrorMessagesDict.Add(0x5D, "SUM Communication Error.");
			ErrorMessagesDict.Add(0x5E, "SCF Communication Error.");
			ErrorMessagesDict.Add(0x5F, "GSC Communication Error.");
			ErrorMessagesDict.Add(0x60, "CLR Communication Error.");
			ErrorMessagesDict.Add(0x63, "READ Communication Error.");
			ErrorMessagesDict.Add(0x65, "ep/prg/vrf Limit. No more program or verification commands can be executed due to the restriction on the number of times programming or verification can proceed.");
			ErrorMessagesDict.Add(0x66, "Command Restricted.");
			// Same short text as 0x02, but kept under its own code so that both values resolve.
			ErrorMessagesDict.Add(0xCC, "Not connected.");
			ErrorMessagesDict.Add(0xD2, "Already connected.");
			// From here on the codes exceed 0xFF, so they would not fit a byte key.
			ErrorMessagesDict.Add(0x12E, "Hex Range Error.");
			ErrorMessagesDict.Add(0x12F, "Invalid ID Tag.");
			ErrorMessagesDict.Add(0x190, "Target Power Detected. The programmer should supply VCC power, but VCC has been detected to be 0.2 V or higher on the target system before supplying VCC.");
			ErrorMessagesDict.Add(0x192, "Int VCC Fail.");
			ErrorMessagesDict.Add(0x194, "Target Power Fail. The target should supply VCC power, but VCC voltage is outside the range of a VCC set value ±5% just before starting communication.");
			ErrorMessagesDict.Add(0x195, "Power Failure. An overcurrent was detected when VCC was output.");
			ErrorMessagesDict.Add(0x196, "Power Failure. VCC cannot be supplied from the programmer when a power adapter is not connected.");
			ErrorMessagesDict.Add(0x197, "The voltage of the USB and the power adapter is not correct.");
			ErrorMessagesDict.Add(0x334, "The firmware of the Programmer is incorrect.");
			ErrorMessagesDict.Add(0x33E, "There is no space in the programming area although the required programming area was reserved when the parameter file was downloaded. Other programming areas must be erased.");
		}

		/// <summary>
		/// Looks up the text for a code. The exception message prints the code in decimal, so an
		/// unknown 0x03 shows as '3' and an unknown 0x130 as '304'.
		/// </summary>
		internal static string GetErrorMessage(uint code)
		{
			// TryGetValue does the check and the fetch in one lookup. A missing code throws a
			// plain Exception rather than returning null or an empty text.
			if (!ErrorMessagesDict.TryGetValue(code, out var value))
				throw new Exception($"Error message code '{code}' not defined. See User's Manual for more information.");
			return value;
		}
	}
}
