/*
 * Runs the shared two-nest service through opening and reopening, buffer loading and verification,
 * the erase, blank-check, program and verify steps, and direct programmer calls. These end in an
 * Intel HEX upload that is compared byte for byte with the model's S-record files. The station
 * collection shares one fixture, so most tests first call Update to reopen or reload what an
 * earlier test changed.
 */
using Example;
using IDEA.TestExecutive.Core.Models;
using RenesasManager.Devices;
using RenesasManager.Enums;
using RenesasManager.Services;

namespace RenesasManager.Tests
{
    [Collection("station")]
    public class StationTests(StationFixture fixture)
    {
        private RenesasProgrammer Nest1 => fixture.Service.DevCollection[0];

        private string ModelFile(string column) => fixture.Model.ReadModelParameters(column);

        /// <summary>
        /// Runs a named step on the first nest and returns its result together with the variables
        /// it sets.
        /// </summary>
        private (StepExecutionResult Result, Dictionary<string, string> Variables) Step(string step) => Station.RunStep(fixture.Service, fixture.Model, 0, step);

        /// <summary>
        /// Writes a settings file whose only entry is the skip flag; the bool is lowercased so the
        /// JSON reads true or false.
        /// </summary>
        private static void SkipBufferVerification(bool skip)
            => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"), $"{{\"renesasSettings\":{{\"RenesasSkipBufferVerificationPerRun\":{skip.ToString().ToLower()}}}}}");

        [Fact]
        public void NestsOpenReconnectAndReopen()
        {
            Assert.All(fixture.Service.DevCollection, programmer => Assert.True(programmer.IsOpen));
            Assert.Contains("Nest 1 connected", fixture.Events);
            Assert.Contains("Nest 2 connected", fixture.Events);

            fixture.Service.DevCollection[1].Close();
            Assert.True(fixture.Update());
            Assert.True(fixture.Service.DevCollection[1].IsOpen);

            fixture.Service.KillAllDevices();
            Assert.Contains("Nest 2 disconnected", fixture.Events);
            fixture.Service.OpenAllDevices(Station.Descriptors(fixture.Ports[..2]));
            Assert.True(fixture.Update());

            RenesasService missing = Station.CreateService();
            bool openError = false;
            missing.OnDeviceOpenError += (_, _) => openError = true;
            missing.OpenAllDevices(Station.Descriptors([Path.Combine(fixture.Folder, "none")]));
            Assert.True(openError);
        }

        [Fact]
        public void UpdateLoadsAndVerifiesTheBuffer()
        {
            Assert.True(fixture.Update());
            Assert.True(fixture.Update());

            // With verification skipped, Update leaves whatever is already in the buffer in place,
            // as the next lines show.
            SkipBufferVerification(true);
            try
            {
                Assert.True(fixture.Update());
                // Another file in the buffer: only a verification would reload the model's files.
                Nest1.LoadFlashFile(ModelFile(RenesasService.DataFlashFileColumnName), false);
                Assert.True(fixture.Update());
                Assert.DoesNotContain("code.mot", Nest1.FilenameRunning);
            }
            finally
            {
                // Restored in finally so that later tests verify even when an assertion above
                // fails.
                SkipBufferVerification(false);
            }
            // Ready once more; the update after it verifies, fails on the other file and reloads.
            Assert.True(fixture.Update());
            Assert.True(fixture.Update());
            Assert.Contains("code.mot", Nest1.FilenameRunning);

            // Builds a model copy in the temp folder whose file paths point at the example's files
            // folder, with the code file renamed so that only it is missing.
            string model = Path.Combine(fixture.Folder, "missing.json");
            string files = Path.Combine(Path.GetDirectoryName(StationFixture.ExampleModel), "files/");
            File.WriteAllText(model, File.ReadAllText(StationFixture.ExampleModel).Replace("files/", files).Replace("code.mot", "missing.mot"));
            RenesasService single = Station.CreateService();
            single.OpenAllDevices(Station.Descriptors([fixture.Ports[2]]));
            FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => single.UpdateRenesasProgrammer(1, new ModelFile(model)));
            Assert.Contains("missing.mot", missing.Message);
            single.KillAllDevices();
        }

        [Fact]
        public void StepsEraseProgramAndVerify()
        {
            Assert.True(fixture.Update());
            Assert.True(Step("RenesasErase").Result.Passed);
            Assert.True(Step("RenesasBlankCheck").Result.Passed);
            Assert.False(Step("RenesasNotBlankCheck").Result.Passed);
            // Verify on an erased device fails with the message for error 0x51.
            StepExecutionResult verify = Step("RenesasVerify").Result;
            Assert.False(verify.Passed);
            Assert.Contains(ErrorMessages.GetErrorMessage(0x51), verify.Message);

            var (program, variables) = Step("RenesasProgram");
            // The expected checksums are the files' 16-bit negated sums in four uppercase hex
            // digits, and the step also stores them as variables.
            string code = $"{RenesasService.GetFileChecksum(ModelFile(RenesasService.CodeFlashFileColumnName), true):X4}";
            string data = $"{RenesasService.GetFileChecksum(ModelFile(RenesasService.DataFlashFileColumnName), true):X4}";
            Assert.True(program.Passed);
            Assert.Equal($"CodeFlash Chk: 0x{code}, DataFlash Chk: 0x{data}", program.Message);
            Assert.Equal(code, variables["RenesasFP6CodeFlashChk"]);
            Assert.Equal(data, variables["RenesasFP6DataFlashChk"]);

            Assert.True(Step("RenesasVerify").Result.Passed);
            Assert.True(Step("RenesasNotBlankCheck").Result.Passed);
            Assert.False(Step("RenesasBlankCheck").Result.Passed);
            StepExecutionResult again = Step("RenesasProgram").Result;
            Assert.False(again.Passed);
            Assert.Contains("MCU is not blank", again.Message);
        }

        [Fact]
        public void EpvPassesAndNoRetriesFail()
        {
            Assert.True(fixture.Update());
            StepExecutionResult epv = Step("RenesasEPV").Result;
            Assert.True(epv.Passed, epv.Message);
            Assert.False(Step("RenesasEPV:Retries=0").Result.Passed);
        }

        [Fact]
        public void ProgrammerAnswersItsOwnCalls()
        {
            Assert.True(fixture.Update());
            Assert.Equal(new Version(1, 2, 0), Nest1.DeviceVersion.Firmware);
            Nest1.Baudrate = Baudrate.br57600;
            Assert.Equal(Baudrate.br57600, Nest1.Baudrate);
            Nest1.Baudrate = Baudrate.br115200;
            // The baud rate round-trips through the programmer, and UsbHS is refused with
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Nest1.Baudrate = Baudrate.UsbHS);
            Assert.Contains("R5F100LE", Nest1.ParameterInfo);
            Assert.Contains("model.esf", Nest1.DeviceInformation);
            Assert.Contains("data.mot", Nest1.FilenameRunning);

            Assert.True(Step("RenesasErase").Result.Passed);
            Assert.True(Step("RenesasProgram").Result.Passed);
            // A second program call on the already written device throws, and the code 0x47
            // appears in the message in decimal as 071.
            Exception write = Assert.Throws<Exception>(Nest1.Program);
            Assert.Equal($"Error code 071, mssg: {ErrorMessages.GetErrorMessage(0x47)}", write.Message);

            string hex = Path.Combine(fixture.Folder, "out.hex");
            File.WriteAllText(hex, string.Empty);
            Nest1.UploadHexFile(hex);
            Dictionary<int, byte> memory = [];
            int upper = 0;
            foreach (string line in File.ReadAllLines(hex))
            {
                // Drops the leading colon; the bytes are count, two address bytes, type, data and
                // checksum.
                byte[] record = Convert.FromHexString(line[1..]);
                // All bytes of a record, checksum included, must sum to 0 modulo 256.
                Assert.Equal(0, record.Sum(b => b) & 0xFF);
                // Type 4 sets the upper 16 address bits for the data records that follow, so upper
                // 0x000F with offset 0x1000 puts a byte at 0xF1000.
                if (record[3] == 4)
                {
                    upper = (record[4] << 8) | record[5];
                }
                for (int i = 0; record[3] == 0 && i < record[0]; i++)
                {
                    memory[(upper << 16) + (record[1] << 8) + record[2] + i] = record[4 + i];
                }
            }
            Assert.Equal(":00000001FF", File.ReadAllLines(hex)[^1]);
            // Sorted by address, the uploaded bytes must equal the code file's data followed by
            // the data file's, so no byte may be missing or extra.
            Assert.Equal(SRecordData(RenesasService.CodeFlashFileColumnName).Concat(SRecordData(RenesasService.DataFlashFileColumnName)), memory.OrderBy(kv => kv.Key));
        }

        /// <summary>
        /// Yields each data byte of a model file's S1 and S2 records with its address, skipping
        /// header and end records.
        /// </summary>
        private IEnumerable<KeyValuePair<int, byte>> SRecordData(string column)
        {
            foreach (string line in File.ReadAllLines(ModelFile(column)).Where(l => l[1] is '1' or '2'))
            {
                // S1 has a 2-byte address and S2 a 3-byte one, so the digit plus one gives the
                // address length.
                int addressLength = line[1] - '0' + 1;
                byte[] record = Convert.FromHexString(line[2..]);
                int address = record[1..(1 + addressLength)].Aggregate(0, (a, b) => (a << 8) | b);
                // Starts after the count and address bytes and stops before the final checksum
                // byte, so S1070000010203FFF3 yields 01 02 03 FF at addresses 0 to 3.
                for (int i = 1 + addressLength; i < record.Length - 1; i++)
                {
                    yield return new(address++, record[i]);
                }
            }
        }
    }
}
