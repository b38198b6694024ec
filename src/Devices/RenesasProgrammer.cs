/*
 * Drives a Renesas flash programmer over a serial text console. Each command is sent as a line and
 * its echo is checked. The reply is then read either as the first data that arrives or up to the
 * '>' prompt. Callers set the UART properties and then Connect; after that, the public properties
 * and memory operations each run a command exchange under a shared lock. File transfers follow a
 * fixed handshake: a command whose reply must announce loading, the file streamed line by line, a
 * PASS, and finally the prompt. Text that arrives after a PASS is carried in _afterPass from
 * WaitForPASS to WaitForCommandReady, and any ERROR(Exxx) in a reply becomes an exception in
 * CheckForError.
 */
using IDEA.Comm.Uart;
using IDEA.Hardware.Devices;
using IDEA.Extensions;
using Serilog;
using RenesasManager.Enums;
using RenesasManager.Models;
using System.Text.RegularExpressions;
using RenesasManager.Helpers;

namespace RenesasManager.Devices
{
    public abstract class RenesasProgrammer : Device
    {
        /// <summary>
        /// The serial link that every exchange goes through; it is created unconfigured in the
        /// constructor and configured by SetUartProperties.
        /// </summary>
        protected Uart Uart { get; set; }
        /// <summary>
        /// Passed by the long-running memory operations to SendReceiveTo, which applies it as the
        /// Uart read and write timeout.
        /// </summary>
        protected const int InfiniteTimeout = -1;
        /// <summary>
        /// The timeout last applied to the Uart, so SendReceiveEcho only rewrites the Uart timeouts
        /// when a call asks for a different one; it starts at 0, so the first command applies its
        /// own.
        /// </summary>
        private int Timeout { get; set; }
        /// <summary>
        /// Set by SetUartProperties; Connect refuses to open the port until it is true.
        /// </summary>
        private bool PropsInitialized { get; set; }
        /// <summary>
        /// Serializes access to the Uart so that one thread's command and reply are not interleaved
        /// with another thread's.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Text read after the last PASS that WaitForPASS found.
        /// </summary>
        private string _afterPass = string.Empty;

        /// <summary>
        /// Reading or writing this sends a baudrate command to the programmer, so it needs an open
        /// port and can throw.
        /// </summary>
        public Baudrate Baudrate
        {
            get => GetBaudrate();
            set => SetBaudrate(value);
        }

        /// <summary>
        /// Each of these properties sends a command on every read rather than caching, so each read
        /// costs a round trip and throws on a closed port or an ERROR reply.
        /// </summary>
        public string FilenameRunning => GetProgramFilenameRunning();
        public string ParameterInfo => GetParameterInfo();
        public string DeviceInformation => GetDeviceInformation();
        public RenesasVersion DeviceVersion => GetDeviceVersion();
        /// <summary>
        /// Set by the derived class, as FP6Programmer does in its constructor, and used in the
        /// error messages of the file transfers.
        /// </summary>
        public DeviceType RenesasDeviceType { get; protected set; }
        public bool IsOpen => Uart is not null && Uart.IsOpen;

        /// <summary>
        /// The Uart is created with no port settings, so SetUartProperties must be called before
        /// Connect.
        /// </summary>
        protected RenesasProgrammer()
        {
            Uart = new Uart();
            PropsInitialized = false;
        }

        /// <summary>
        /// Only allowed while the port is closed; the new settings take effect at the next Connect
        /// or Reconnect.
        /// </summary>
        public void SetUartProperties(string COM, int baudrate, string delimiter)
        {
            if (Uart.IsOpen)
            {
                throw new InvalidOperationException("Uart is currently open, close uart and then try again.");
            }

            Uart.SetProperties(COM, baudrate, delimiter, null);
            PropsInitialized = true;
        }

        public void Connect()
        {
            if (!PropsInitialized)
            {
                throw new InvalidOperationException("Uart properties has not been initialized.");
            }

            // An already open port is left as is, without repeating the wake-up or changing
            // IsConnected.
            if (Uart.IsOpen)
            {
                return;
            }

            Uart.Open(true);

            try
            {
                //Sends 2 enters to build connection
                Uart.SendReceiveString("\r\n");
                Uart.SendReceiveString("\r\n");

                // Discards whatever the wake-up lines produced, so the first real command sees
                // only its own echo.
                Uart.FlushBuffers();
            }
            catch
            {
                // A failed wake-up closes the port again, so the next Connect or Reconnect starts
                // over.
                Uart.Close();
                throw;
            }
            IsConnected = true;
        }

        /// <summary>
        /// Unlike Connect, it does not check PropsInitialized and does not throw: any failure while
        /// opening or waking the programmer is logged, the port is closed and false is returned.
        /// </summary>
        public bool Reconnect()
        {
            try
            {
                if (Uart.IsOpen)
                {
                    // An open port returns the current IsConnected flag without touching the link.
                    return IsConnected;
                }

                Uart.Open(true);

                //Sends 2 enters to build connection
                Uart.SendReceiveString("\r\n");
                Uart.SendReceiveString("\r\n");

                Uart.FlushBuffers();
                IsConnected = true;
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error reconnecting renesas '{Name}'", Name);
                Uart.Close();
            }
            return false;
        }

        /// <summary>
        /// Does nothing on a closed port, so IsConnected is only cleared when a port is actually
        /// closed here.
        /// </summary>
        public void Close()
        {
            if (!Uart.IsOpen)
            {
                return;
            }

            Uart.Close();
            IsConnected = false;
        }

        #region DevInfo
        /// <summary>
        /// The parameter file is sent before the settings file; each transfer waits for the prompt
        /// before the next command, and if the first transfer throws the second is not sent.
        /// </summary>
        public void LoadParametersFile(string prmFile, string esfFile)
        {
            DownloadParameterFile(prmFile);
            DownloadSettingsFile(esfFile);
        }

        public void LoadFlashFile(string flashFile, bool addToProgrammer)
        {
            UploadRomFile(flashFile, addToProgrammer);
        }

        /// <summary>
        /// The command must be answered with 'Now loading...'; the file is then streamed with a
        /// PASS expected within 5 s, and the prompt that follows is read and checked for errors.
        /// </summary>
        private void DownloadParameterFile(string prmFile)
        {
            string response = SendReceiveString(FPXCommands.cmdDownloadPrm);
            if (!response.Contains("Now loading..."))
            {
                throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer is not ready to download parameter file. Response: {response}");
            }

            if (!WriteFileToUart(prmFile))
            {
                throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer could not accept the parameter file. Response: {response}");
            }

            WaitForCommandReady();
        }

        private void DownloadSettingsFile(string esfFile)
        {
            // The file is checked before the command is sent, so a missing file is reported before
            // the programmer starts loading.
            if (!File.Exists(esfFile))
            {
                throw new FileNotFoundException($"File '{esfFile}' does not exist.");
            }

            // The path is sent exactly as given, in quotes, after the command.
            string message = $"{FPXCommands.cmdDownSet} fname=\"{esfFile}\"";
            string response = SendReceiveString(message);
            if (!response.Contains("Now loading..."))
            {
                throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer is not ready to download esf file. Response: {response}");
            }

            if (!WriteFileToUart(esfFile))
            {
                throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer could not accept the esf file. Response: {response}");
            }

            WaitForCommandReady();
        }

        private void UploadRomFile(string flashFile, bool addToProgrammer)
        {
            if (!File.Exists(flashFile))
            {
                throw new FileNotFoundException($"File '{flashFile}' does not exist.");
            }
            // The creation time is sent to the programmer with minute precision in the ftime
            // field.
            DateTime creationDate = File.GetCreationTime(flashFile);
            // The optional 'add' word selects which of the two handshakes below is expected.
            string message = $"{FPXCommands.cmdDownload} {(addToProgrammer ? "add" : string.Empty)} fname=\"{flashFile}\" ftime=\"{creationDate:yyyy-MM-dd HH:mm}\"";
            string response = SendReceiveString(message);
            if (addToProgrammer)
            {
                if (!response.Contains("Now loading..."))
                {
                    throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer is not ready to upload rom file. Response: {response}");
                }
            }
            else
            {
                // Without 'add', the programmer must first announce 'Preparing storage...' and
                // report PASS within 3 s before any file data is sent.
                if (!response.Contains("Preparing storage..."))
                {
                    throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer is not ready to upload rom file. Response: {response}");
                }

                // A PASS found here also leaves trailing text in _afterPass; the PASS wait after
                // the file transfer replaces it.
                if (!WaitForPASS(3000))
                {
                    throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer could not prepare storage for the rom file. Response: {response}");
                }
            }

            if (!WriteFileToUart(flashFile))
            {
                throw new InvalidOperationException($"Operation cannot proceed, {RenesasDeviceType} Programmer could not accept the rom file. Response: {response}");
            }

            // Reads the rest of the reply up to the prompt and throws if it holds an ERROR code.
            WaitForCommandReady();
        }

        /// <summary>
        /// Every line is sent with CRLF, whatever line endings the file had, and the ASCII SUB
        /// (Ctrl+Z) character then marks the end. The result is whether PASS arrives within 5000
        /// ms; an empty file sends only the SUB character.
        /// </summary>
        private bool WriteFileToUart(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException($"File '{filename}' does not exist.");
            }

            List<string> lines = File.ReadAllLines(filename).ToList();
            lines.ForEach(x =>
            {
                SendString(x + "\r\n");
            });

            SendString("\u001A");
            // Returns false on timeout rather than throwing, so each caller raises its own
            // message.
            return WaitForPASS(5000);
        }
        #endregion

        #region MemoryOperations
        /// <summary>
        /// Reads the checksums of the loaded file and fills only the areas whose flags are set; for
        /// example, CodeFlash | Global (1 + 8 = 9) fills the code flash and total entries and
        /// leaves the others untouched.
        /// </summary>
        public RenesasChecksum GetFileChecksum(ChecksumType checksumType)
        {
            if (checksumType == ChecksumType.None)
            {
                throw new InvalidOperationException("There is no checksum type selected to retrieve");
            }

            string response = SendReceiveTo(FPXCommands.cmdFileChecksum);
            if (string.IsNullOrEmpty(response) || string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("Response from GetFileChecksum is null.");
            }

            RenesasChecksum checksum = new RenesasChecksum();
            if (checksumType.HasFlag(ChecksumType.CodeFlash))
            {
                // Parsing is left to RenesasChecksum's static helpers, which all write into the
                // same object.
                RenesasChecksum.GetCodeFlashInfo(response, checksum);
            }

            if (checksumType.HasFlag(ChecksumType.UserBootArea))
            {
                RenesasChecksum.GetUserBootInfo(response, checksum);
            }

            if (checksumType.HasFlag(ChecksumType.DataFlash))
            {
                RenesasChecksum.GetDataFlashInfo(response, checksum);
            }

            if (checksumType.HasFlag(ChecksumType.Global))
            {
                RenesasChecksum.GetTotalChecksum(response, checksum);
            }

            return checksum;
        }

        /// <summary>
        /// Reads the device memory back as Intel HEX into the given local file, which must already
        /// exist and is overwritten.
        /// </summary>
        public void UploadHexFile(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new Exception($"File '{filename}' does not exist.");
            }

            // SendReceiveString returns only the first chunk that arrives after the echo, so the
            // rest is collected below.
            string response = SendReceiveString(FPXCommands.cmdUploadHex);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Response from UploadHexFile is null.");
            }

            // The records go on after the first reply up to the prompt; only the lines that begin
            // with ':' are Intel HEX records.
            response += WaitForCommandReady();
            // Trimming removes the carriage return left when CRLF lines are split on '\n'.
            File.WriteAllLines(filename, response.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith(':')));
        }

        /// <summary>
        /// Runs with the InfiniteTimeout value and reads up to the prompt. If PASS is missing,
        /// CheckForError first raises any ERROR code in the reply; otherwise a generic exception
        /// carries the whole reply.
        /// </summary>
        public void EPV()
        {
            string response = SendReceiveTo(FPXCommands.cmdEPV, timeout: InfiniteTimeout);
            Match epv = Regex.Match(response, "((PASS)+)");
            if (epv.Groups.Count != 3)
            {
                CheckForError(response);
                throw new Exception($"EPV fail! Error: {response}");
            }
        }

        /// <summary>
        /// Same exchange and failure handling as EPV, but any single PASS in the reply is enough.
        /// </summary>
        public void Erase()
        {
            string response = SendReceiveTo(FPXCommands.cmdErase, timeout: InfiniteTimeout);
            if (!Regex.IsMatch(response, "(PASS)"))
            {
                CheckForError(response);
                throw new Exception($"Erase fail! Error: {response}");
            }
        }

        /// <summary>
        /// Same exchange and failure handling as EPV, for the program command.
        /// </summary>
        public void Program()
        {
            string response = SendReceiveTo(FPXCommands.cmdProgram, timeout: InfiniteTimeout);
            Match prg = Regex.Match(response, "((PASS)+)");
            if (prg.Groups.Count != 3)
            {
                CheckForError(response);
                throw new Exception($"Program fail! Error: {response}");
            }
        }

        /// <summary>
        /// Same exchange and failure handling as EPV, for the verify command.
        /// </summary>
        public void Verify()
        {
            string response = SendReceiveTo(FPXCommands.cmdVerify, timeout: InfiniteTimeout);
            Match verify = Regex.Match(response, "((PASS)+)");
            if (verify.Groups.Count != 3)
            {
                CheckForError(response);
                throw new Exception($"Verify check fail! Error: {response}");
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the device is not blank, that is, when the reply
        /// lacks PASS or the programmer reports error code 051.
        /// </summary>
        public bool BlankCheck()
        {
            string response = null;
            try
            {
                response = SendReceiveTo(FPXCommands.cmdBlankCheck);
            }
            catch (Exception ex)
            {
                // For ERROR(E051), CheckForError builds the message 'Error code 051, mssg: ...',
                // which this pattern catches; any other error is rethrown.
                if (Regex.IsMatch(ex.Message, "(code 051)"))
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }

            if (!Regex.IsMatch(response, "(PASS)"))
            {
                CheckForError(response);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zero is accepted; only negative areas are rejected, before anything is sent.
        /// </summary>
        public void SetProgramArea(int area)
        {
            if (area < 0)
            {
                throw new Exception("Program Area must be a positive number.");
            }

            string message = $"{FPXCommands.cmdProgramArea} {area}";
            string response = SendReceiveTo(message);
            // The reply must confirm the change with 'Active Program Area:'.
            if (!Regex.IsMatch(response, "(Active Program Area:)"))
            {
                CheckForError(response);
                throw new Exception($"Active Program Area Error: {response}");
            }
        }

        /// <summary>
        /// Unlike GetFileChecksum, this reads the device checksums and parses the reply here; each
        /// requested area must appear in the reply, or the call throws and names it.
        /// </summary>
        public RenesasChecksum ReadChecksum(ChecksumType checksumType)
        {
            if (checksumType == ChecksumType.None)
            {
                throw new InvalidOperationException("There is no checksum type selected to retrieve");
            }

            string response = SendReceiveTo(FPXCommands.cmdChecksum);
            if (string.IsNullOrEmpty(response) || string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("Response from ReadChecksum is null.");
            }

            RenesasChecksum sum = new RenesasChecksum();
            if (checksumType.HasFlag(ChecksumType.CodeFlash))
            {
                // Looks behind for 'Code Flash', an optional single digit and ': 0x', and captures
                // only uppercase hex digits from the first match; for example, 'Code Flash 1 :
                // 0x1A2B' yields '1A2B' for HexToInt32.
                string codeFlash_s = Regex.Match(response, "(?:(?<=Code\\sFlash\\s*\\d?\\s*:\\s*0x)([0-9A-F]+))").Value;
                if (string.IsNullOrEmpty(codeFlash_s) || string.IsNullOrWhiteSpace(codeFlash_s))
                {
                    throw new InvalidOperationException($"Could not get Checksum Code Flash from response '{response}'");
                }
                sum.CodeFlashChecksum.SetChecksumValue(codeFlash_s.HexToInt32());
            }

            if (checksumType.HasFlag(ChecksumType.UserBootArea))
            {
                string userBootArea_s = Regex.Match(response, "(?:(?<=Boot\\sArea\\s*\\d?\\s*:\\s*0x)([0-9A-F]+))").Value;
                if (string.IsNullOrEmpty(userBootArea_s) || string.IsNullOrWhiteSpace(userBootArea_s))
                {
                    throw new InvalidOperationException($"Could not get Checksum Boot Area from response '{response}'");
                }
                sum.UserBootAreaChecksum.SetChecksumValue(userBootArea_s.HexToInt32());
            }

            if (checksumType.HasFlag(ChecksumType.DataFlash))
            {
                string dataFlash_s = Regex.Match(response, "(?:(?<=Data\\sFlash\\s*\\d?\\s*:\\s*0x)([0-9A-F]+))").Value;
                if (string.IsNullOrEmpty(dataFlash_s) || string.IsNullOrWhiteSpace(dataFlash_s))
                {
                    throw new InvalidOperationException($"Could not get Checksum Data Flash from response '{response}'");
                }
                sum.DataFlashChecksum.SetChecksumValue(dataFlash_s.HexToInt32());
            }

            if (checksumType.HasFlag(ChecksumType.Global))
            {
                // Total has no area digit, so for example 'Total : 0x00FF' yields '00FF'.
                string total_s = Regex.Match(response, "(?:(?<=Total\\s*:\\s*0x)([0-9A-F]+))").Value;
                if (string.IsNullOrEmpty(total_s) || string.IsNullOrWhiteSpace(total_s))
                {
                    throw new InvalidOperationException($"Could not get Checksum Total from response '{response}'");
                }
                sum.TotalChecksum = total_s.HexToInt32();
            }

            return sum;
        }
        #endregion

        #region ProgrammerConfig
        /// <summary>
        /// Only the five serial rates can be set; UsbFS and UsbHS fall to the default case and
        /// throw NotSupportedException.
        /// </summary>
        private void SetBaudrate(Baudrate baudrate)
        {
            string brStr;
            switch (baudrate)
            {
                case Baudrate.br9600:
                case Baudrate.br19200:
                case Baudrate.br38400:
                case Baudrate.br57600:
                case Baudrate.br115200:
                    // The number comes from the enum name itself: br115200 gives '115200'.
                    brStr = Regex.Match($"{baudrate}", "(?<=br)(\\d+)").Value;
                    break;
                default:
                    throw new NotSupportedException($"Baudrate '{baudrate}' is not a supported baudrate.");
            }
            if (string.IsNullOrEmpty(brStr))
            {
                throw new ArgumentException("Error ocurred retrieving baudrate.");
            }
            // The reply is not parsed beyond CheckForError, and this method leaves the Uart's own
            // baud rate unchanged.
            SendReceiveString(FPXCommands.cmdBaudrate + " " + brStr);
        }

        private Baudrate GetBaudrate()
        {
            string response = SendReceiveString(FPXCommands.cmdBaudrate);
            // Takes the text after a ':' and at most one space: either a number or 'USB',
            // optionally followed by a parenthesised word. So ': USB (HS)' gives 'USB (HS)' and ':
            // 115200' gives '115200'.
            string brStr = Regex.Match(response, "(?<=:\\s?)(?:(USB|\\d+)(\\s?\\(\\w+\\))?)", RegexOptions.IgnoreCase).Value;
            if (string.IsNullOrEmpty(brStr))
            {
                throw new Exception($"Could not retrieve baudrate from response '{response}'.");
            }

            switch (brStr)
            {
                case "9600":
                    return Baudrate.br9600;
                case "19200":
                    return Baudrate.br19200;
                case "38400":
                    return Baudrate.br38400;
                case "57600":
                    return Baudrate.br57600;
                case "115200":
                    return Baudrate.br115200;
                // Anything other than the exact five numbers lands here; only USB readings are
                // mapped, by their HS or FS suffix.
                default:
                    if (Regex.IsMatch(brStr, "USB"))
                    {
                        if (Regex.IsMatch(brStr, "HS"))
                        {
                            return Baudrate.UsbHS;
                        }
                        else if (Regex.IsMatch(brStr, "FS"))
                        {
                            return Baudrate.UsbFS;
                        }
                        else
                        {
                            throw new Exception($"Could not determine if USB was HS or FS in {brStr}.");
                        }
                    }
                    else
                    {
                        throw new NotSupportedException($"Baudrate '{brStr}' is not a supported baudrate.");
                    }
            }
        }

        /// <summary>
        /// This method and the two after it return the raw reply up to the prompt without parsing
        /// it.
        /// </summary>
        private string GetProgramFilenameRunning()
        {
            return SendReceiveTo(FPXCommands.cmdFiles);
        }

        private string GetParameterInfo()
        {
            return SendReceiveTo(FPXCommands.cmdParameterInfo);
        }

        private string GetDeviceInformation()
        {
            return SendReceiveTo(FPXCommands.cmdDeviceConfig);
        }

        /// <summary>
        /// Each of the four fields must be found in the version reply, or the call throws and names
        /// the missing one.
        /// </summary>
        private RenesasVersion GetDeviceVersion()
        {
            string response = SendReceiveTo(FPXCommands.cmdVer);

            #region Firmware
            // 'Firmware Version V1.2.3' yields '1.2.3', which new Version accepts as is.
            string fw = Regex.Match(response, "(?<=Firmware Version V)(\\d+\\.\\d+\\.\\d+)").Value;
            if (string.IsNullOrEmpty(fw))
            {
                throw new Exception($"Could not find FW version in '{response}'");
            }
            #endregion

            #region Hardware
            string hw = Regex.Match(response, "(?<=Board H/W V)(\\d+)").Value;
            if (string.IsNullOrEmpty(hw))
            {
                throw new Exception($"Could not find HW version in '{response}'");
            }

            // The pattern captures whole digits only, such as '3', and System.Version needs at
            // least major.minor, so it becomes '3.0'.
            if (hw.Split('.').Length < 2)
            {
                hw += ".0";
            }
            #endregion

            #region Serial Number
            // Matches 'Serial No.:' with an optional space, then one word of letters, digits or
            // underscores.
            string sn = Regex.Match(response, "(?<=Serial No\\.:\\s?)(\\w+)").Value;
            if (string.IsNullOrEmpty(sn))
            {
                throw new Exception($"Could not find Serial Number in '{response}'");
            }
            #endregion

            #region StandardMode
            // Takes the word right after 'Standard mode' and an optional whitespace character.
            string sm = Regex.Match(response, "(?<=Standard mode\\s?)(\\w+)").Value;
            if (string.IsNullOrEmpty(sm))
            {
                throw new Exception($"Could not find Standard Mode in '{response}'");
            }
            #endregion

            return new RenesasVersion()
            {
                Firmware = new Version(fw),
                Hardware = new Version(hw),
                SerialNumber = sn,
                StandardMode = sm
            };
        }
        #endregion
        /// <summary>
        /// Sends a command and checks its echo, then returns the first data that arrives within the
        /// timeout, optionally after waiting msWaitAfterData ms so more can build up. The reply may
        /// be partial, and an ERROR code in it throws.
        /// </summary>
        protected string SendReceiveString(string message, int timeout = 3000, int msWaitAfterData = 0)
        {
            lock (_lock)
            {
                SendReceiveEcho(message, timeout);
                string rcv = WaitForInputData(timeout, msWaitAfterData);
                CheckForError(rcv);
                return rcv;
            }
        }

        /// <summary>
        /// Like SendReceiveString, but reads up to the readTo marker, '&gt;' by default, using the
        /// Uart read timeout that SendReceiveEcho has just applied.
        /// </summary>
        protected string SendReceiveTo(string message, string readTo = ">", int timeout = 3000)
        {
            lock (_lock)
            {
                SendReceiveEcho(message, timeout);
                string rcv = Uart.ReadTo(readTo);
                CheckForError(rcv);
                return rcv;
            }
        }

        /// <summary>
        /// Looks for ERROR(E followed by digits) and throws with the code and its text from
        /// ErrorMessages; for example, 'ERROR(E051)' gives 'Error code 051, mssg: ...'. Replies
        /// without such a code pass unchanged.
        /// </summary>
        private void CheckForError(string response)
        {
            string errorCode = Regex.Match(response, "(?<=ERROR\\(E)(\\d+)(?=\\))").Value;
            if (string.IsNullOrEmpty(errorCode) || string.IsNullOrWhiteSpace(errorCode))
            {
                return;
            }
            throw new Exception($"Error code {errorCode}, mssg: {ErrorMessages.GetErrorMessage(errorCode.Parse<uint>())}");
        }

        /// <summary>
        /// Every command exchange starts here: it needs an open port, applies the timeout to both
        /// directions, flushes stale input, sends the line with CRLF and requires the echo to equal
        /// the command text.
        /// </summary>
        private void SendReceiveEcho(string message, int msTimeout)
        {
            if (!Uart.IsOpen)
            {
                throw new Exception("Resesas Programmer Uart is not open.");
            }

            if (this.Timeout != msTimeout)
            {
                Uart.WriteTimeout = msTimeout;
                Uart.ReadTimeout = msTimeout;
                this.Timeout = msTimeout;
            }

            // Flushing first keeps leftovers from an earlier exchange from being read as this
            // command's echo.
            Uart.FlushBuffers();

            string response;
            try
            {
                response = Uart.SendReceiveStringEx($"{message}\r\n");
            }
            catch (TimeoutException)
            {
                // A timeout on the echo is reported with the command text rather than as a
                // TimeoutException.
                throw new Exception($"Timeout ocurred reading message echo from command -> {message}");
            }

            // Any difference between the echo and the sent command aborts before the reply is
            // read.
            if (string.Compare(message, response) != 0)
            {
                throw new Exception($"Could not get echo for command '{message}'. Response: {response}");
            }
        }

        /// <summary>
        /// Writes raw text with no echo check and no reply read; file lines are streamed this way,
        /// and their replies are collected later by WaitForPASS.
        /// </summary>
        protected void SendString(string message)
        {
            lock (_lock)
            {
                // A false result from the Uart becomes an exception naming the message.
                if (!Uart.SendString(message))
                {
                    throw new UriFormatException($"Error ocurred sending message '{message}' through uart.");
                }
            }
        }

        /// <summary>
        /// Polls every 20 ms until data is available and then returns what is buffered at that
        /// moment; if no data arrives in time, it throws TimeoutException.
        /// </summary>
        private string WaitForInputData(int msTimeout, int msWaitAfterData = 0)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            //Wait until a response comes
            try
            {
                while (sw.Elapsed.TotalMilliseconds <= msTimeout)
                {
                    if (!Uart.IsDataAvailable)
                    {
                        Thread.Sleep(20);
                        continue;
                    }
                    //a small wait so that uart has some time to get data, feels nicer xd.
                    Thread.Sleep(msWaitAfterData);
                    return Uart.ReadExisting();
                }
            }
            finally
            {
                sw.Stop();
            }

            throw new TimeoutException($"Timeout expired waiting for input data.");
        }

        /// <summary>
        /// Polls the Uart every 100 ms for PASS until msTimeout passes, or with no limit when
        /// msTimeout is negative. Text read before PASS is dropped, and the text after it is kept
        /// in _afterPass.
        /// </summary>
        private bool WaitForPASS(int msTimeout)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                while (sw.Elapsed.TotalMilliseconds <= msTimeout || msTimeout < 0)
                {
                    lock (_lock)
                    {
                        Match pass = Regex.Match(Uart.ReadExisting(), "(PASS)");
                        if (pass.Success)
                        {
                            // What came with PASS, such as the prompt, is kept for
                            // WaitForCommandReady.
                            _afterPass = pass.Result("$'");
                            return true;
                        }
                        // The sleep is inside the lock, which is released after each poll, so
                        // other exchanges can only run between polls.
                        Thread.Sleep(100);
                    }
                }

                return false;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Finishes a transfer by reading up to the '&gt;' prompt. If the text saved after PASS
        /// already holds the prompt, only the part before it is used; otherwise the saved text is
        /// joined with a fresh read to the prompt. For example, a saved '\r\nOK\r\n&gt;' gives
        /// '\r\nOK\r\n' without reading the Uart.
        /// </summary>
        private string WaitForCommandReady()
        {
            lock (_lock)
            {
                int prompt = _afterPass.IndexOf('>');
                string response = prompt >= 0 ? _afterPass[..prompt] : _afterPass + Uart.ReadTo(">");
                // Clearing the saved text stops a later call from reusing it, and any text after
                // the prompt in it is dropped.
                _afterPass = string.Empty;
                CheckForError(response);
                return response;
            }
        }
    }
}
