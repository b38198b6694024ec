// Stand-in for the FP6 flash programmer: not the device, only its text protocol as the plug-in
// uses it. It makes a virtual serial cable with socat, whose one end (the path given) the plug-in
// opens as its COM port, and serves the other. Its buffer and target memory are what it receives.
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace FP6StandIn
{
    public sealed class FP6Server : IDisposable
    {
        private const int TransferPause = 300;

        private readonly Process _socat;
        private readonly SerialPort _port;
        private volatile bool _disposed;
        private int _baudrate = 115200;
        private int _programArea;
        private string _parameterFile = string.Empty;
        private string _settingsFile = string.Empty;
        private readonly List<string> _programFiles = [];
        private Dictionary<int, byte> _codeBuffer = [];
        private Dictionary<int, byte> _dataBuffer = [];
        private Dictionary<int, byte> _codeTarget = [];
        private Dictionary<int, byte> _dataTarget = [];

        private FP6Server(string path)
        {
            string ownEnd = path + ".fp6";
            File.Delete(path);
            File.Delete(ownEnd);
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={path} pty,raw,echo=0,link={ownEnd}");
            Stopwatch sw = Stopwatch.StartNew();
            while (!(File.Exists(path) && File.Exists(ownEnd)))
            {
                if (sw.ElapsedMilliseconds > 5000 || _socat.HasExited)
                {
                    throw new IOException($"socat did not make the cable for '{path}'.");
                }
                Thread.Sleep(20);
            }
            _port = new SerialPort(ownEnd) { Encoding = Encoding.ASCII };
            _port.Open();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static FP6Server Start(string path) => new(path);

        public void Dispose()
        {
            _disposed = true;
            _port.Close();
            _socat.Kill();
            _socat.WaitForExit();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    string command = ReadLine();
                    string reply = Execute(command);
                    if (reply is not null)
                    {
                        _port.Write($"{command}\r\n{reply}>");
                    }
                }
            }
            catch (Exception) when (_disposed)
            {
            }
        }

        private string ReadLine()
        {
            StringBuilder line = new();
            for (int b = _port.ReadByte(); b != '\n'; b = _port.ReadByte())
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        /// <summary>
        /// Lines sent up to Ctrl-Z.
        /// </summary>
        private List<string> ReadTransfer()
        {
            StringBuilder text = new();
            for (int b = _port.ReadByte(); b != 0x1A; b = _port.ReadByte())
            {
                text.Append((char)b);
            }
            return text.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// The reply to write after the echo, or null when the command wrote its own.
        /// </summary>
        private string Execute(string command)
        {
            string[] words = command.Split(' ', 2);
            string argument = words.Length > 1 ? words[1] : string.Empty;
            string fname = Regex.Match(command, "fname=\"([^\"]*)\"").Groups[1].Value;
            switch (words[0])
            {
                case "":
                    return string.Empty;
                case "brt":
                    if (argument.Length > 0)
                    {
                        _baudrate = int.Parse(argument);
                    }
                    return $"Baudrate: {_baudrate}\r\n";
                case "ver":
                    return "Firmware Version V1.02.00\r\nBoard H/W V3\r\nSerial No.: FP6STANDIN\r\nStandard mode Active\r\n";
                case "conf":
                    return $"Settings: {_settingsFile}\r\n";
                case "prm":
                    return $"Parameter: {_parameterFile}\r\n";
                case "files":
                    return $"Program files: {string.Join(", ", _programFiles)}\r\nProgram area: {_programArea}\r\n";
                case "downprm":
                    _parameterFile = string.Join(" ", Transfer(command, "Now loading..."));
                    return null;
                case "downset":
                    _settingsFile = $"{fname} {string.Join(" ", Transfer(command, "Now loading..."))}";
                    return null;
                case "lod" when argument.StartsWith("add "):
                    _dataBuffer = ReadSRecords(Transfer(command, "Now loading..."));
                    _programFiles.Add(fname);
                    return null;
                case "lod":
                    _port.Write($"{command}\r\nPreparing storage...\r\n");
                    Thread.Sleep(TransferPause);
                    _port.Write("PASS\r\n");
                    _codeBuffer = ReadSRecords(Transfer(null, null));
                    _dataBuffer = [];
                    _programFiles.Clear();
                    _programFiles.Add(fname);
                    return null;
                case "fcks":
                    return $"Code Flash 1: {Area(_codeBuffer)}\r\nData Flash 1: {Area(_dataBuffer)}\r\nChecksum Total : {Sum(_codeBuffer) + Sum(_dataBuffer):X8}\r\n";
                case "sum":
                    return $"Code Flash 1: 0x{Sum(_codeTarget):X8}\r\nData Flash 1: 0x{Sum(_dataTarget):X8}\r\nTotal: 0x{Sum(_codeTarget) + Sum(_dataTarget):X8}\r\n";
                case "ers":
                    Erase();
                    return "PASS\r\n";
                case "bln":
                    return IsBlank() ? "PASS\r\n" : "ERROR(E051)\r\n";
                case "prg":
                    return IsBlank() ? Program() : "ERROR(E071)\r\n";
                case "vrf":
                    return Verify();
                case "epv":
                    Erase();
                    Program();
                    return Verify();
                case "progarea":
                    _programArea = int.Parse(argument);
                    return $"Active Program Area: {_programArea}\r\n";
                case "hex":
                    _port.Write($"{command}\r\n{IntelHex()}");
                    Thread.Sleep(TransferPause);
                    _port.Write(">");
                    return null;
                default:
                    return "ERROR(E005)\r\n";
            }
        }

        /// <summary>
        /// Answers the command (when given), takes the lines up to Ctrl-Z, then PASS and the prompt
        /// together.
        /// </summary>
        private List<string> Transfer(string command, string reply)
        {
            if (command is not null)
            {
                _port.Write($"{command}\r\n{reply}\r\n");
            }
            List<string> lines = ReadTransfer();
            _port.Write("PASS\r\n>");
            return lines;
        }

        private void Erase()
        {
            _codeTarget = [];
            _dataTarget = [];
        }

        private bool IsBlank() => _codeTarget.Count == 0 && _dataTarget.Count == 0;

        private string Program()
        {
            _codeTarget = new(_codeBuffer);
            _dataTarget = new(_dataBuffer);
            return "PASS\r\n";
        }

        private string Verify()
        {
            bool same = Same(_codeTarget, _codeBuffer) && Same(_dataTarget, _dataBuffer);
            return same ? "PASS\r\n" : "ERROR(E081)\r\n";
        }

        private static bool Same(Dictionary<int, byte> a, Dictionary<int, byte> b)
            => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out byte v) && v == kv.Value);

        private static long Sum(Dictionary<int, byte> memory) => memory.Values.Sum(b => (long)b);

        private static string Area(Dictionary<int, byte> memory)
            => memory.Count == 0 ? "00000000-00000000 = 00000000" : $"{memory.Keys.Min():X8}-{memory.Keys.Max():X8} = {Sum(memory):X8}";

        /// <summary>
        /// Data bytes of the S1, S2 and S3 records by address.
        /// </summary>
        private static Dictionary<int, byte> ReadSRecords(List<string> lines)
        {
            Dictionary<int, byte> memory = [];
            foreach (string line in lines.Where(l => l.Length > 4 && l[0] == 'S' && l[1] >= '1' && l[1] <= '3'))
            {
                byte[] record = Convert.FromHexString(line[2..]);
                int addressLength = line[1] - '0' + 1;
                int address = record[1..(1 + addressLength)].Aggregate(0, (a, b) => (a << 8) | b);
                for (int i = 1 + addressLength; i < record.Length - 1; i++)
                {
                    memory[address++] = record[i];
                }
            }
            return memory;
        }

        /// <summary>
        /// The target's memory as Intel HEX: data records of up to 16 bytes, an extended linear
        /// address record where the upper 16 address bits change, and the end-of-file record.
        /// </summary>
        private string IntelHex()
        {
            List<KeyValuePair<int, byte>> memory = _codeTarget.Concat(_dataTarget).OrderBy(kv => kv.Key).ToList();
            StringBuilder hex = new();
            int upper = 0;
            for (int i = 0; i < memory.Count;)
            {
                int address = memory[i].Key;
                if (address >> 16 != upper)
                {
                    upper = address >> 16;
                    hex.Append(HexRecord(0, 4, [(byte)(upper >> 8), (byte)upper]));
                }
                List<byte> data = [];
                while (i < memory.Count && data.Count < 16 && memory[i].Key == address + data.Count && memory[i].Key >> 16 == upper)
                {
                    data.Add(memory[i++].Value);
                }
                hex.Append(HexRecord(address & 0xFFFF, 0, data));
            }
            return hex.Append(HexRecord(0, 1, [])).ToString();
        }

        private static string HexRecord(int address, byte type, List<byte> data)
        {
            byte[] bytes = [(byte)data.Count, (byte)(address >> 8), (byte)address, type, .. data];
            return $":{Convert.ToHexString(bytes)}{(byte)-bytes.Sum(b => b):X2}\r\n";
        }
    }
}
