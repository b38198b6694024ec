using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.Processors.IntelHex;
using IDEA.Processors.SREC;
using IDEA.Settings.Manager;
using IDEA.TestExecutive.Core.Interfaces;
using RenesasManager.Devices;
using RenesasManager.Devices.FP6;
using RenesasManager.Enums;
using RenesasManager.Models;
using RenesasManager.Properties;
using System.IO;
using System.Threading;

namespace RenesasManager.Services
{
    public class RenesasService : DeviceService<RenesasProgrammer, RenesasDescriptor>
    {
        /// <summary>
        /// RenesasStates and RenesasCanStart hold one entry per enabled device, indexed by nest
        /// (device Id - 1).
        /// </summary>
        private readonly List<SMStates> RenesasStates;
        private readonly List<bool> RenesasCanStart;
        /// <summary>
        /// Used as a barrier between nests during an update. It is sized to DevCount once all
        /// devices are open.
        /// </summary>
        private CountdownEvent? _cde;

        /// <summary>
        /// PRM file definition to use in the model
        /// </summary>
        public const string PRMFileColumnName = "Renesas PRM";
        /// <summary>
        /// ESF file definition to use in the model
        /// </summary>
        public const string ESFFileColumnName = "Renesas ESF";
        /// <summary>
        /// Code Flash file definition to use in the model
        /// </summary>
        public const string CodeFlashFileColumnName = "Renesas Code Flash";
        /// <summary>
        /// Data Flash file definition to use in the model
        /// </summary>
        public const string DataFlashFileColumnName = "Renesas Data Flash";
        /// <summary>
        /// RL78 flag definition to use in the model
        /// </summary>
        public const string TwosComplimentColumnName = "Renesas 2s Compliment";
        /// <summary>
        /// Gets the device type
        /// </summary>
        public override HardwareDeviceType DeviceType => HardwareDeviceType.Renesas;
        /// <summary>
        /// Model information
        /// </summary>
        public ITEReadableModel ModelInfo { get; private set; }

        public RenesasService()
        {
            RenesasCanStart = [];
            RenesasStates = [];
        }

        /// <summary>
        /// Event raised when a device is opened
        /// </summary>
        public override event EventHandler? OnDeviceConnected;
        /// <summary>
        /// Event raised when a device is closed
        /// </summary>
        public override event EventHandler? OnDeviceDisconnected;
        /// <summary>
        /// Event raised an error on opening a device
        /// </summary>
        public override event EventHandler? OnDeviceOpenError;
        /// <summary>
        /// Event raised an error on closing a device
        /// </summary>
        public override event EventHandler? OnDeviceCloseError;
        /// <summary>
        /// Event raised before opening all devices
        /// </summary>
        public override void OnOpeningAllDevices()
        {
        }
        /// <summary>
        /// Event raised after all the devices are open
        /// </summary>
        public override void OnAllDevicesOpened()
        {
            // One signal per nest is expected before any nest can pass the Wait in
            // RenesasProgrammerTasks.
            _cde = new CountdownEvent(DevCount);
        }

        /// <summary>
        /// Open the device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        protected override RenesasProgrammer OpenDevice(RenesasDescriptor device)
        {
            // A disabled device still gets a programmer object, but without flags or a connection.
            RenesasProgrammer programmer = new FP6Programmer { Name = device.Name };

            if (!device.Enabled)
            {
                // If device is disable in the config file, then return.
                return programmer;
            }

            programmer.IsEnabled = true;

            try
            {
                // The flag entries are added before connecting, so a failed connection still
                // leaves entries. That keeps the counts equal to what UpdateRenesasProgrammer
                // checks.
                RenesasCanStart.Add(false);
                RenesasStates.Add(SMStates.Initialize);

                Rs232ConnectionDescriptor connectionInfo = device.Connection;
                programmer.SetUartProperties(connectionInfo.COMPort, connectionInfo.Baudrate, "\r\n");
                programmer.Connect();
                OnDeviceConnected?.Invoke(programmer, EventArgs.Empty);

                // save Renesas state
                int idx = device.Id - 1;
                // Device Ids must start at 1 and must not be higher than the number of enabled
                // devices opened so far. For example, the second enabled device needs an Id of 1
                // or 2.
                if (idx < 0 || idx >= RenesasStates.Count)
                {
                    throw new IndexOutOfRangeException($"Device Id is out of range of the renesas state collection. Idx: {idx}, Col Count: {RenesasStates.Count}");
                }
                RenesasStates[idx] = SMStates.Initialize;
            }
            catch (Exception ex)
            {
                // Open errors are only logged. The programmer is returned unconnected, and
                // ValidateDevice later tries to reconnect it.
                Serilog.Log.Error(ex, "Unable to open Renesas device {@Device}", device);
                OnDeviceOpenError?.Invoke(programmer, EventArgs.Empty);
            }

            return programmer;
        }

        /// <summary>
        /// Event executed after all the devices are killed
        /// </summary>
        public override void OnAllDevicesKilled()
        {
            // Flags are cleared only once no devices remain, so the per-nest lists never shrink
            // while devices are still indexed by them.
            if (DevCount > 0)
            {
                Serilog.Log.Debug("Skipping Renesas Clear Flags");
                return;
            }

            Serilog.Log.Debug("Clearing Renesas Flags");
            RenesasStates.Clear();
            RenesasCanStart.Clear();            
        }

        /// <summary>
        /// Kills the device
        /// </summary>
        /// <param name="device"></param>
        protected override void KillDevice(RenesasProgrammer device)
        {
            if (device is null)
                return;

            try
            {
                device.Close();
                OnDeviceDisconnected?.Invoke(device, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Could not kill device '{Name}'", device.Name);
                OnDeviceCloseError?.Invoke(device, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Verify if the specified nest is valid
        /// </summary>
        /// <param name="nest"></param>
        /// <exception cref="IndexOutOfRangeException"></exception>
        /// <exception cref="Exception"></exception>
        public void ValidateDeviceEx(int nest)
        {
            // No lower bound is checked. A negative nest goes to the collection indexer.
            if (nest >= DevCount)
                throw new IndexOutOfRangeException($"Nest not found in Renesas Collection. Nest Idx: {nest}, Coll Count: {DevCount}");

            if (!DevCollection[nest].IsOpen)
                throw new Exception($"Renesas Idx {nest} is not open");
        }

        /// <summary>
        /// Verify if the specified nest is valid.
        /// Returns false in case of error
        /// </summary>
        /// <param name="nest"></param>
        /// <returns></returns>
        private bool ValidateDevice(int nest)
        {
            if (nest >= DevCount)
            {
                Serilog.Log.Error("Nest not found in Renesas Collection. Nest Idx: {Nest}, Coll Count: {Count}", nest, DevCount);
                return false;
            }

            if (!DevCollection[nest].IsOpen)
            {
                Serilog.Log.Error("Renesas Idx {Nest} is not open, trying to reconnect", nest);
                // Unlike ValidateDeviceEx, a closed device gets one reconnect attempt, and its
                // result decides whether the nest continues.
                return DevCollection[nest].Reconnect();
            }

            return true;
        }

        /// <summary>
        /// Load the coresponding models to the renesas using the reader
        /// </summary>
        /// <param name="nest"></param>
        /// <param name="modelReader"></param>
        private void LoadModel(int nest, ITEModelDataProvider modelReader)
        {
            string message = $"{Resource.Loading} {Resource.Model.ToLower()} {Resource.At.ToLower()} Renesas #{nest + 1}";
            Serilog.Log.Information("{Message}", message);

            ValidateDeviceEx(nest);

            string prmFile = modelReader.ReadModelParameters(PRMFileColumnName);
            string esfFile = modelReader.ReadModelParameters(ESFFileColumnName);

            DevCollection[nest].LoadParametersFile(prmFile, esfFile);
        }

        /// <summary>
        /// Load a firmware to the buffer of a specified nest
        /// </summary>
        /// <param name="nest"></param>
        /// <param name="modelReader"></param>
        /// <returns></returns>
        private void LoadBuffer(int nest, ITEModelDataProvider modelReader)
        {
            ValidateDeviceEx(nest);

            string filename = modelReader.ReadModelParameters(CodeFlashFileColumnName);
            string filenameData = modelReader.ReadModelParameters(DataFlashFileColumnName);

            string message = $"{Resource.Loading} buffer {Resource.At.ToLower()} Renesas #{nest + 1} with file '{Path.GetFileName(filename)}'";
            Serilog.Log.Information("{Message}", message);
            // The code flash goes into the device buffer first (false), then the data flash
            // (true).
            DevCollection[nest].LoadFlashFile(filename, false);

            message = $"{Resource.Loading} buffer {Resource.At.ToLower()} Renesas #{nest + 1} with file '{Path.GetFileName(filenameData)}'";
            Serilog.Log.Information("{Message}", message);
            DevCollection[nest].LoadFlashFile(filenameData, true);
        }

        /// <summary>
        /// Verify the buffer (checksum) of the specified nest
        /// </summary>
        /// <param name="nest"></param>
        /// <param name="modelReader"></param>
        /// <returns></returns>
        private bool VerifyBuffer(int nest, ITEModelDataProvider modelReader)
        {
            string message = $"{Resource.Verifying} buffer {Resource.At.ToLower()} Renesas #{nest + 1}";
            Serilog.Log.Information("{Message}", message);

            ValidateDeviceEx(nest);

            // The checksums are read from the programmer's loaded buffer, not from the chip.
            RenesasChecksum devChecksum = DevCollection[nest].GetFileChecksum(ChecksumType.CodeFlash | ChecksumType.DataFlash | ChecksumType.Global);
            Serilog.Log.Verbose("fcks: {DevChecksum}", devChecksum);

            bool isRL78 = modelReader.ReadModelParameters<bool>(TwosComplimentColumnName);
            uint fileCodeChecksum = GetFileChecksum(modelReader.ReadModelParameters(CodeFlashFileColumnName), isRL78);
            uint fileDataChecksum = GetFileChecksum(modelReader.ReadModelParameters(DataFlashFileColumnName), isRL78);

            Serilog.Log.Information("File checksum -> CodeFlash:{CodeFlash:X8} DataFlash:{DataFlash:X8} in renesasFP6 #{Nest}", fileCodeChecksum, fileDataChecksum, nest + 1);
            Serilog.Log.Information("Device checksum -> CodeFlash:{CodeFlash:X8} DataFlash:{DataFlash:X8} in renesasFP6 #{Nest}", devChecksum.CodeFlashChecksum, devChecksum.DataFlashChecksum, nest + 1);

            // Only the code flash checksum decides whether the buffer is accepted.
            return devChecksum.CodeFlashChecksum.CompareTo(fileCodeChecksum);
        }

        internal static uint GetFileChecksum(string filename, bool asTwosCompliment)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException($"File '{filename}' does not exist.");

            // Every flash file is read as S-record. GetHexSum is not called from here.
            Serilog.Log.Debug("Assuming all flash files are S-Motorola format. 2's compliment: {Twos}", asTwosCompliment);
            uint result = GetSrecSum(filename);

            // When twos complement is used, the result is reduced to 16 bits, which is the form
            // the device comparison expects.
            return asTwosCompliment ? GetTwosComplement(result) : result;
        }

        static uint GetHexSum(string filename)
        {
            IntelHexProcessor hexFile = new IntelHexProcessor(filename, -1);
            hexFile.ExtractPayloadBytes();
            // The bytes are summed as an int and then cast.
            return (uint)hexFile.RawPayload.Aggregate(0, (sum, b) => sum + b);
        }

        static uint GetSrecSum(string filename)
        {
            SRECFileProcessor srecFile = new SRECFileProcessor(filename);
            srecFile.ProcessFile();
            return (uint)srecFile.GetSum();
        }

        internal static uint GetTwosComplement(uint value)
        {
            // Example: 0x12345 gives ~value + 1 = 0xFFFEDCBB, and masking with 0xFFFF gives
            // 0xDCBB. Zero gives 0.
            return (~value + 1) & 0xFFFF;
        }

        /// <summary>
        /// Compares the current model with the model loaded in the reader
        /// </summary>
        /// <param name="modelReader"></param>
        /// <returns></returns>
        private bool ModelChanged(ITEModelDataProvider modelReader)
        {
            if (ModelInfo is null) // First model load
                return true;

            ITEReadableModel newModel = modelReader.GetCurrentModel();
            // The name comparison ignores case, so a rename that only changes case does not count
            // as a model change.
            return ModelInfo.Id != newModel.Id ||
                string.Compare(ModelInfo.Name, newModel.Name, true) != 0;
        }

        /// <summary>
        /// Updates the renesas programmers nests in parallel.
        /// using the modelReader's reader.
        /// This is the same as a infinite loop working (Work in progress)
        /// The Renesas's will start programming automatically, when they are ready
        /// the flags for running them will be set to true.
        /// </summary>
        /// <param name="nestCount"></param>
        /// <param name="modelReader"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        public async Task<bool> UpdateRenesasProgrammerAsync(int nestCount, ITEModelDataProvider modelReader, ITestExecDialogService dialogService = null)
        {
            return await Task.Run(() =>
            {
                return UpdateRenesasProgrammer(nestCount, modelReader, dialogService);
            });
        }

        /// <summary>
        /// Updates the renesas programmers nests in parallel.
        /// using the modelReader's reader.
        /// This is the same as a infinite loop working (Work in progress)
        /// The Renesas's will start programming automatically, when they are ready
        /// the flags for running them will be set to true.
        /// </summary>
        /// <param name="nestCount"></param>
        /// <param name="modelReader"></param>
        /// <param name="dialogService"></param>
        /// <returns></returns>
        public bool UpdateRenesasProgrammer(int nestCount, ITEModelDataProvider modelReader, ITestExecDialogService dialogService = null)
        {
            try
            {
                dialogService?.RaiseProgressDialog(Resource.Updating + " Renesas", $"Renesas {Resource.Is.ToLower()} {Resource.Updating.ToLower()}, {Resource.DoNotClose.ToLower()} ", 0, true, false);

                // Sets the barrier back to its initial count before every update, so the previous
                // update's signals do not carry over.
                _cde?.Reset();

                if (DevCount == 0)
                {
                    // The order matters: the count check against the flags must come before any
                    // nest indexes RenesasStates or RenesasCanStart.
                    throw new InvalidOperationException("No Renesas devices found");
                }
                else if (DevCount != RenesasCanStart.Count)
                {
                    throw new InvalidOperationException("Renesas devices count does not match the flags to start programmers");
                }
                else if (DevCount == 1)
                {
                    // With one device, RenesasProgrammerTasks still signals and waits on the
                    // barrier, which has a count of 1.
                    RenesasProgrammerTasks(0, modelReader, dialogService);
                    return RenesasCanStart[0];
                }

                // Each nest runs its own state machine. Exceptions from the nests reach the catch
                // below wrapped in one exception, which is why its message prefers the inner
                // exception.
                var parallelLoopResult = Parallel.For(0, nestCount, (nest, state) =>
                {
                    RenesasProgrammerTasks(nest, modelReader, dialogService);
                });

                if (parallelLoopResult.IsCompleted)
                {
                    // Returns true only if every nest reached Ready in this update.
                    return RenesasCanStart.All(s => s);
                }
            }
            catch (FileNotFoundException fnfex)
            {
                Serilog.Log.Error(fnfex, "File was not found, is the path correct?");
                // Only a FileNotFoundException thrown directly, as on the single-device path, is
                // rethrown. From the parallel path it arrives wrapped and is logged as a normal
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                string message = $"Error {Resource.Updating} Renesas: {(ex.InnerException is null ? ex.Message : ex.InnerException.Message)}";
                Serilog.Log.Error(ex, "{Message}", message);
            }

            return false;
        }

        /// <summary>
        /// Changes the status of running the renesas automatically, depending in the check parameters but if the file is invalid, the renesas state will fall for this,
        /// So this gets corrected with a retry logic in the renesas.
        /// If a model is changed, the renesas will be reinitilized
        /// </summary>
        /// <param name="nest"></param>
        /// <param name="modelReader"></param>
        /// <param name="dialogService"></param>
        /// <exception cref="IndexOutOfRangeException"></exception>
        private void RenesasProgrammerTasks(int nest, ITEModelDataProvider modelReader, ITestExecDialogService dialogService)
        {
            // The flag is cleared first, so any exit other than reaching Ready leaves this nest
            // marked as not startable.
            if (nest < RenesasCanStart.Count)
                RenesasCanStart[nest] = false;

            if (!ValidateDevice(nest))
            {
                // A nest that fails validation still signals, so the other nests are not left
                // waiting at the barrier.
                _cde?.Signal();
                return;
            }

            if (ModelChanged(modelReader))
            {
                RenesasStates[nest] = SMStates.ChangeModel;
            }

            // Every nest compares against the old ModelInfo before any nest overwrites it below.
            // The Wait holds them until all have signaled.
            if (_cde != null)
            {
                _cde.Signal();
                _cde.Wait();
            }

            ModelInfo = modelReader.GetCurrentModel(); // Used in ModelChanged

            // One budget shared by buffer verification failures and exceptions, so their combined
            // count ends the loop.
            int retries = 3;

            while (true)
            {
                try
                {
                    switch (RenesasStates[nest])
                    {
                        case SMStates.Initialize:
                            {
                                string message = $"{Resource.Initializing} Renesas #{nest + 1}";
                                Serilog.Log.Information("{Message}", message);
                                // Initialize always passes through ChangeModel to LoadModel, so a
                                // reinitialised nest reloads both the parameter and flash files.
                                RenesasStates[nest] = SMStates.ChangeModel;
                            }
                            break;
                        case SMStates.ChangeModel:
                            RenesasStates[nest] = SMStates.LoadModel;
                            break;
                        case SMStates.LoadModel:
                            LoadModel(nest, modelReader);
                            RenesasStates[nest] = SMStates.LoadBuffer;
                            break;
                        case SMStates.LoadBuffer:
                            LoadBuffer(nest, modelReader);
                            RenesasStates[nest] = SMStates.VerifyBuffer;
                            break;
                        case SMStates.VerifyBuffer:
                            if (VerifyBuffer(nest, modelReader))
                            {
                                RenesasStates[nest] = SMStates.Ready;
                                break;
                            }
                            else
                            {
                                string message = $"Renesas #{nest + 1} {Resource.ErrorVerifying.ToLower()} buffer.";
                                Serilog.Log.Error("{Message}", message);
                                if (retries-- > 0)
                                {
                                    // A checksum mismatch reloads the buffer files but not the
                                    // parameter files.
                                    RenesasStates[nest] = SMStates.LoadBuffer;
                                }
                                else
                                {
                                    RenesasStates[nest] = SMStates.Error;
                                }
                                break;
                            }
                        case SMStates.Ready:
                            {
                                string message = $"Renesas #{nest + 1} {Resource.ReadyToRun.ToLower()}";
                                Serilog.Log.Information("{Message}", message);

                                RenesasSettings settings = SettingsManager.Instance.GetNode<RenesasSettings>(RenesasSettings.Node);
                                if (!settings.RenesasSkipBufferVerificationPerRun)
                                {
                                    // Returning from Ready keeps the state, so the next update
                                    // starts at buffer verification, or with the skip setting goes
                                    // straight back to Ready.
                                    RenesasStates[nest] = SMStates.VerifyBuffer;
                                }

                                RenesasCanStart[nest] = true;
                            }
                            return;
                        case SMStates.Error:
                            {
                                string message = $"Error {Resource.In} Renesas #{nest + 1}. {Resource.Retrying}";
                                Serilog.Log.Error("{Message}", message);
                                if (dialogService != null)
                                {
                                    // The question only informs the user. Its answer is not used,
                                    // and the decision to retry depends only on the retries left.
                                    dialogService.AskUser("Renesas Error", $"Error {Resource.In} Renesas #{nest + 1}. {Resource.AskRetry}");
                                }
                                if (retries <= 0)
                                {
                                    throw new Exception("Error ocurred in Renesas. Verify log for more information.");
                                }
                                RenesasStates[nest] = SMStates.Initialize;
                            }
                            break;
                    }

                }
                catch (FileNotFoundException fEx)
                {
                    Serilog.Log.Error(fEx, "Renesas #{Nest} error", nest + 1);
                    // A missing file resets this nest to Initialize, so the next update reloads
                    // everything, and the exception stops the update at once.
                    RenesasStates[nest] = SMStates.Initialize;
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors go through the Error state. Once the shared retries are used
                    // up, the exception is rethrown from here.
                    RenesasStates[nest] = SMStates.Error;
                    Serilog.Log.Error(ex, "Renesas #{Nest} error", nest + 1);
                    if (retries-- <= 0)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
