/*
 * Runs Renesas programmer operations as test steps on the device for the current nest: erase,
 * blank and not-blank checks, program, EPV and verify. Program and EPV follow one pattern. They
 * gather step parameters and model file paths into RenesasTestMethodCommonData, compute the
 * expected checksum from the flash files, and repeat the device operation until the code flash
 * checksum read back matches. Each step validates the device first and turns exceptions into step
 * results. Programming and EPV store the read checksums as test variables, and a thrown device
 * error may still pass when its message contains the configured error text.
 */
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using RenesasManager.Devices;
using RenesasManager.Enums;
using RenesasManager.Models;
using RenesasManager.Services;
using System.Text.RegularExpressions;

namespace RenesasManager.Tests
{
    /// <summary>
    /// Holds the settings for one programming step, combining step parameters with the flash file
    /// paths and the RL78 flag read from the loaded model.
    /// </summary>
    internal class RenesasTestMethodCommonData
    {
        /// <summary>
        /// Default for the Error Text parameter; CreateFP6ExceptionResult passes a step that threw
        /// only when the device error message contains this text.
        /// </summary>
        public const string DefaultErrorTextValue = "custom-error-here";
        public const string ParameterNameBank = "Bank";
        public const string ParameterNameRetries = "Retries";
        public const string ParameterName2sCompliment = "Display as 2s Compliment";
        public const string ParameterNameErrorText = "Error Text";

        public RenesasTestMethodCommonData(string errorText, int bank, int retries, bool displayAsTwosCompliment, bool isRL78, string dataFlashPath, string codeFlashPath)
        {
            ErrorText = errorText;
            Bank = bank;
            Retries = retries;
            DisplayAsTwosCompliment = displayAsTwosCompliment;
            UseTwosCompliment = isRL78;
            DataFlashPath = dataFlashPath;
            CodeFlashPath = codeFlashPath;
        }

        public string ErrorText { get; }
        public int Bank { get; }
        /// <summary>
        /// Settable because RenesasEPV and RenesasProgram count their attempts down on this
        /// property, so after a step it no longer holds the configured value.
        /// </summary>
        public int Retries { get; set; }
        public bool DisplayAsTwosCompliment { get; }
        public bool UseTwosCompliment { get; }
        public string DataFlashPath { get; }
        public string CodeFlashPath { get; }

        /// <summary>
        /// Missing step parameters fall back to Error Text DefaultErrorTextValue, Bank 0, Retries 3
        /// and display as two's complement true. The RL78 flag and both flash paths come from the
        /// model columns defined in RenesasService, the same ones the service reads when it loads
        /// the buffer.
        /// </summary>
        internal static RenesasTestMethodCommonData FromParameters(StepExecutionInput paramList, ITEModelDataProvider provider)
        {
            string errorText = paramList.GetStepParameterValueOrDefault<string>(ParameterNameErrorText, DefaultErrorTextValue);
            int bank = paramList.GetStepParameterValueOrDefault<int>(ParameterNameBank, 0);
            int retries = paramList.GetStepParameterValueOrDefault<int>(ParameterNameRetries, 3);
            bool displayAsTwosCompliment = paramList.GetStepParameterValueOrDefault<bool>(ParameterName2sCompliment, true);

            // The RL78 flag decides whether file checksums are computed as a 16-bit two's
            // complement, while DisplayAsTwosCompliment only changes how device checksums are
            // shown and stored.
            bool isRL78 = provider.ReadModelParameters<bool>(RenesasService.TwosComplimentColumnName);
            string dataFlashPath = provider.ReadModelParameters(RenesasService.DataFlashFileColumnName);
            string codeFlashPath = provider.ReadModelParameters(RenesasService.CodeFlashFileColumnName);

            return new RenesasTestMethodCommonData(errorText, bank, retries, displayAsTwosCompliment, isRL78, dataFlashPath, codeFlashPath);
        }

        internal void PrintFilePaths(int nest)
        {
            Serilog.Log.Debug("Files: '{Path1}' and '{Path2}' were programmed to the MCU in nest: {Nest}", Path.GetFileName(CodeFlashPath), Path.GetFileName(DataFlashPath), nest);
        }

        /// <summary>
        /// Reads and sums the code flash file on every call and throws FileNotFoundException if the
        /// path does not exist. With UseTwosCompliment a sum of 0x1234 becomes (~0x1234 + 1) &amp;
        /// 0xFFFF = 0xEDCC.
        /// </summary>
        internal uint GetCodeFlashChecksum()
        {
            return RenesasService.GetFileChecksum(CodeFlashPath, UseTwosCompliment);
        }

        internal uint GetDataFlashChecksum()
        {
            return RenesasService.GetFileChecksum(DataFlashPath, UseTwosCompliment);
        }
    }

    /// <summary>
    /// Import the test methods DLL to IDEA_TE_SW or IDEA_TE_SW_DBG
    /// to be used in the tests, use any name
    /// Example step:
    ///    <step id="10" name="Renesas Program" method="RenesasProgram" pkg="Renesas" />
    /// </summary>
    public class RenesasTestMethods : TestMethodPackageBase
    {
        /// <summary>
        /// Test variable names under which the last read code flash and data flash checksums are
        /// stored as four-digit hex strings.
        /// </summary>
        const string TestVariableNameCodeFlash = "RenesasFP6CodeFlashChk";
        const string TestVariableNameDataFlash = "RenesasFP6DataFlashChk";

        /// <summary>
        /// Builds the passed message from the device checksums, each rendered with or without two's
        /// complement according to the display flag and formatted as four hex digits.
        /// </summary>
        static StepExecutionResult CreateFP6PassedResult(RenesasChecksum checksum, bool asTwosCompliment)
        {
            int codeFlashChk = checksum.CodeFlashChecksum.GetChecksum(asTwosCompliment);
            int dataFlashChk = checksum.DataFlashChecksum.GetChecksum(asTwosCompliment);
            return StepExecutionResult.CreatePassedResult($"CodeFlash Chk: 0x{codeFlashChk:X4}, DataFlash Chk: 0x{dataFlashChk:X4}");
        }

        /// <summary>
        /// Maps a device exception to a step result. The step passes only if the cleaned message
        /// contains textToFind, which lets a step expect a specific programmer error, and the
        /// cleaned message becomes the result text either way.
        /// </summary>
        static StepExecutionResult CreateFP6ExceptionResult(Exception ex, string textToFind)
        {
            // \p{C} matches the Unicode control, format and other non-printable categories, so
            // programmer replies are logged and searched as plain text.
            string message = Regex.Replace(ex.Message, @"\p{C}+", string.Empty); // removes non printable characters
            message = message.Replace("\b", string.Empty);

            Serilog.Log.Error(ex, "Renesas programmer error response: '{Message}'. Text to find: '{ToFind}", message, textToFind);
            return StepExecutionResult.CreateAutoResult(message.Contains(textToFind), message);
        }

        public override ITestPackageDescriptor GetTestMethodPackageDescriptor()
        {
            return new TestPackageDescriptor(typeof(RenesasTestMethods), this);
        }

        /// <summary>
        /// Erase the MCU flash.
        /// Checks if it is blank after erasing. If not, it retries deleting it.
        /// Once deleted, waits 500 ms and tests if it is blank again
        /// </summary>
        /// <param name="renesas"></param>
        /// <param name="retries"></param>
        /// <exception cref="InvalidOperationException"></exception>
        private static void EraseSequence(RenesasProgrammer renesas, int retries)
        {
            // Keeps the starting count for the error message, because the loop condition
            // decrements retries.
            int attempts = retries;
            // With retries 3 the loop runs at most four erase and blank-check cycles. The
            // condition is tested only after a failed check, and a blank result breaks out with
            // retries still zero or more.
            do
            {
                renesas.Erase();
                Thread.Sleep(500);
                if (renesas.BlankCheck())
                {
                    break;
                }

                Thread.Sleep(100);
            }
            while (retries-- > 0);

            // retries drops below zero only when the condition fails after the last blank check
            // also failed, so a negative value here means every cycle left the device not blank.
            if (retries < 0)
            {
                throw new InvalidOperationException($"Erase failed after {attempts} retries");
            }
        }

        /// <summary>
        /// Run Renesas EVP method
        /// Method parameters needed
        /// - Error Text = E.g.: custom-error-here --> is the text to look up inside the error message from the renesas, for saying a ISP is bad programmed
        /// - Bank = E.g.: 0, options 0-1
        /// - Retries = E.g.: 10 --> How many retries it shoud do
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasEPV(StepExecutionInput paramList)
        {
            // Built before the try so the catch block can use its ErrorText. An exception from
            // reading parameters or the model at this point is not converted into a step result.
            RenesasTestMethodCommonData commonData = RenesasTestMethodCommonData.FromParameters(paramList, ModelProvider);

            try
            {
                RenesasProgrammer renesas = GetNestDevice<RenesasProgrammer>();
                ValidateDeviceEx(renesas);

                // Both file checksums are computed once, before any attempt; a missing file throws
                // and ends in CreateFP6ExceptionResult.
                uint fileCodeChecksum = commonData.GetCodeFlashChecksum();
                uint fileDataChecksum = commonData.GetDataFlashChecksum();

                // The post-decrement means Retries 3 gives three attempts, and Retries 0 or less
                // gives none and goes straight to the failed result.
                while (commonData.Retries-- > 0)
                {
                    Thread.Sleep(500); // Settling delay
                    renesas.SetProgramArea(commonData.Bank);
                    renesas.EPV();
                    Thread.Sleep(1000); // Settling delay

                    // Each EPV attempt gets its own three checksum reads; a read that still fails
                    // after those leaves the loop through the catch block.
                    RenesasChecksum checksum = GetChecksum(renesas, 3, ChecksumType.CodeFlash | ChecksumType.DataFlash);

                    Serilog.Log.Debug("File code flash cks: {FileChks:X8}, MCU code flash cks: {CodeFlashChecksum:X8}. Nest {Nest}", fileCodeChecksum, checksum.CodeFlashChecksum, Nest);
                    Serilog.Log.Debug("File data flash cks: {FileData:X8}, MCU data flash cks: {DataFlash:X8}. Nest {Nest}", fileDataChecksum, checksum.DataFlashChecksum, Nest);

                    // Both variables are overwritten on every attempt, so after a failed run they
                    // hold the checksums from the last attempt.
                    VariableManager.AddVariable(TestVariableNameCodeFlash, $"{checksum.CodeFlashChecksum.GetChecksum(commonData.DisplayAsTwosCompliment):X4}");
                    VariableManager.AddVariable(TestVariableNameDataFlash, $"{checksum.DataFlashChecksum.GetChecksum(commonData.DisplayAsTwosCompliment):X4}");

                    // Only the code flash checksum decides success; the data flash values are
                    // logged and stored but never compared.
                    if (!checksum.CodeFlashChecksum.CompareTo(fileCodeChecksum))
                    {
                        Thread.Sleep(100);
                        Serilog.Log.Warning("Renesas #{Nest} EPV Failed, retrying...", Nest);
                        continue;
                    }

                    commonData.PrintFilePaths(Nest);
                    return CreateFP6PassedResult(checksum, commonData.DisplayAsTwosCompliment);
                }

                return StepExecutionResult.CreateFailedResult("Renesas EPV Failed!");
            }
            catch (Exception ex)
            {
                return CreateFP6ExceptionResult(ex, commonData.ErrorText);
            }
        }

        /// <summary>
        /// Tries to read the checksum from a renesas device.
        /// </summary>
        /// <param name="renesas"></param>
        /// <param name="retries"></param>
        /// <param name="checksumType"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        static RenesasChecksum GetChecksum(RenesasProgrammer renesas, int retries, ChecksumType checksumType)
        {
            // Each pass decrements first, so retries 3 allows three reads, and after the last
            // failed read the exception is rethrown rather than reaching the throw below.
            while (retries-- > 0)
            {
                try
                {
                    return renesas.ReadChecksum(checksumType);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error retrieving checksum renesas '{Name}', retrying? Retries left: {Count}", renesas.Name, retries);
                    if (retries > 0)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    throw;
                }
            }

            // Reached only when retries starts at zero or less, in which case no read is
            // attempted.
            throw new InvalidOperationException($"Could not retrieve checksum after {retries} retries for renesas '{renesas.Name}'");
        }

        /// <summary>
        /// Erase frmware from renesas, then executes a blank check.
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasErase(StepExecutionInput paramList)
        {
            try
            {
                RenesasProgrammer renesas = GetNestDevice<RenesasProgrammer>();
                ValidateDeviceEx(renesas);

                // Allows up to four erase cycles, following the EraseSequence count.
                EraseSequence(renesas, 3);

                return StepExecutionResult.CreatePassedResult("Target Erased");
            }
            catch (Exception ex)
            {
                // Unlike the programming steps, an erase or blank-check exception always fails the
                // step, and the error text parameter is not consulted.
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        /// <summary>
        /// Checks if the Flash has been deleted 
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasBlankCheck(StepExecutionInput paramList)
        {
            try
            {
                bool result = IsDeviceBlank();
                return StepExecutionResult.CreateAutoResult(result, $"Renesas Device is blank: {result}");
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        /// <summary>
        /// Checks if the Flash is not deleted 
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasNotBlankCheck(StepExecutionInput paramList)
        {
            try
            {
                bool result = IsDeviceBlank();
                // Inverts the blank result, so this step passes only when the flash still holds
                // data.
                return StepExecutionResult.CreateAutoResult(!result, $" Renesas Device is blank: {result}");
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        /// <summary>
        /// Run a blank check. Returns if the device is blank. Throws an exception on error.
        /// </summary>
        /// <returns></returns>
        private bool IsDeviceBlank()
        {
            // Errors propagate from here so each calling step decides how to report them.
            RenesasProgrammer renesas = GetNestDevice<RenesasProgrammer>();
            ValidateDeviceEx(renesas);

            return renesas.BlankCheck();
        }

        /// <summary>
        /// Program MCU frmware.
        /// Method parameters needed
        /// - Bank = E.g.: 0, options 0-1
        /// - Retries = E.g.: 10 --> How many retries it shoud do
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasProgram(StepExecutionInput paramList)
        {
            RenesasTestMethodCommonData commonData = RenesasTestMethodCommonData.FromParameters(paramList, ModelProvider);

            try
            {
                RenesasProgrammer renesas = GetNestDevice<RenesasProgrammer>();
                ValidateDeviceEx(renesas);

                // When not Program in blank device -> Error
                if (!renesas.BlankCheck())
                {
                    // Programming requires a blank part; in this case no programming attempt is
                    // made and the retry count is not used.
                    return StepExecutionResult.CreateFailedResult("MCU is not blank, erase device before executing programming.");
                }

                uint fileCodeChecksum = commonData.GetCodeFlashChecksum();
                uint fileDataChecksum = commonData.GetDataFlashChecksum();

                // Same attempt loop as RenesasEPV, but the checksum is read once per attempt
                // without the GetChecksum retry helper and includes the Global checksum type. A
                // failed read leaves through the catch block.
                while (commonData.Retries-- > 0)
                {
                    Thread.Sleep(500); // Settling delay
                    renesas.SetProgramArea(commonData.Bank);
                    renesas.Program();
                    Thread.Sleep(1000); // Settling delay

                    RenesasChecksum checksum = renesas.ReadChecksum(ChecksumType.CodeFlash | ChecksumType.DataFlash | ChecksumType.Global);

                    Serilog.Log.Debug("File code flash cks: {FileChks:X8}, MCU code flash cks: {CodeFlashChecksum:X8}. Nest {Nest}", fileCodeChecksum, checksum.CodeFlashChecksum, Nest);
                    Serilog.Log.Debug("File data flash cks: {FileData:X8}, MCU data flash cks: {DataFlash:X8}. Nest {Nest}", fileDataChecksum, checksum.DataFlashChecksum, Nest);

                    VariableManager.AddVariable(TestVariableNameCodeFlash, $"{checksum.CodeFlashChecksum.GetChecksum(commonData.DisplayAsTwosCompliment):X4}");
                    VariableManager.AddVariable(TestVariableNameDataFlash, $"{checksum.DataFlashChecksum.GetChecksum(commonData.DisplayAsTwosCompliment):X4}");

                    if (!checksum.CodeFlashChecksum.CompareTo(fileCodeChecksum))
                    {
                        Thread.Sleep(100);
                        Serilog.Log.Warning("Renesas #{Nest} Programming Failed, retrying...", Nest);
                        continue;
                    }

                    commonData.PrintFilePaths(Nest);
                    return CreateFP6PassedResult(checksum, commonData.DisplayAsTwosCompliment);
                }

                return StepExecutionResult.CreateFailedResult("Programming Failed!");
            }
            catch (Exception ex)
            {
                return CreateFP6ExceptionResult(ex, commonData.ErrorText);
            }
        }

        /// <summary>
        /// Run Renesas verify checksum.
        /// Method parameters needed
        /// - Error Text = E.g.: custom-error-here --> is the text to look up inside the error message from the renesas, for saying a ISP is bad programmed
        /// </summary>
        /// <param name="paramList"></param>
        /// <returns></returns>
        public StepExecutionResult RenesasVerify(StepExecutionInput paramList)
        {
            // Verify needs only the error text, so it skips FromParameters and reads neither the
            // model nor the flash files.
            string errorText = paramList.GetStepParameterValueOrDefault<string>(RenesasTestMethodCommonData.ParameterNameErrorText, RenesasTestMethodCommonData.DefaultErrorTextValue);
            try
            {
                RenesasProgrammer renesas = GetNestDevice<RenesasProgrammer>();
                ValidateDeviceEx(renesas);               

                renesas.Verify();
                // The step passes once Verify returns without throwing; any device error is judged
                // against the error text instead.
                Thread.Sleep(500);       // Delay to let the renesas to store the values
                return StepExecutionResult.CreatePassedResult("Verify Success");
            }
            catch (Exception ex)
            {
                return CreateFP6ExceptionResult(ex, errorText);
            }
        }

        /// <summary>
        /// Static check shared by every step. A null programmer raises IndexOutOfRangeException and
        /// a closed one raises a plain Exception, and because callers run it inside their try
        /// blocks, both become step results.
        /// </summary>
        public static void ValidateDeviceEx(RenesasProgrammer programmer)
        {
            if (programmer is null)
                throw new IndexOutOfRangeException("Nest not found in Renesas Collection.");

            if (!programmer.IsOpen)
                throw new Exception($"Renesas '{programmer.Name}' not open.");
        }
    }
}
