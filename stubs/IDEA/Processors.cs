// Replacement of the host framework's flash file readers: Motorola S-record and Intel HEX.
namespace IDEA.Processors.SREC
{
    public class SRECFileProcessor(string filename)
    {
        private readonly List<byte> _data = [];

        /// <summary>
        /// Keeps the data bytes of the S1, S2 and S3 records, whose addresses take 2, 3 and 4 bytes.
        /// </summary>
        public void ProcessFile()
        {
            _data.Clear();
            foreach (string line in File.ReadLines(filename).Select(l => l.Trim()))
            {
                if (line.Length < 4 || line[0] != 'S' || line[1] < '1' || line[1] > '3')
                {
                    continue;
                }
                byte[] record = Convert.FromHexString(line[2..]);
                int addressLength = line[1] - '0' + 1;
                // record[0] is the byte count and the last byte the record's checksum.
                _data.AddRange(record[(1 + addressLength)..^1]);
            }
        }

        public long GetSum() => _data.Sum(b => (long)b);
    }
}

namespace IDEA.Processors.IntelHex
{
    /// <summary>
    /// A negative maxLength keeps the whole payload.
    /// </summary>
    public class IntelHexProcessor(string filename, int maxLength)
    {
        public byte[] RawPayload { get; private set; } = [];

        /// <summary>
        /// Keeps the data bytes of the data records (type 00).
        /// </summary>
        public void ExtractPayloadBytes()
        {
            List<byte> payload = [];
            foreach (string line in File.ReadLines(filename).Select(l => l.Trim()).Where(l => l.StartsWith(':')))
            {
                // Byte count, address (2 bytes), type, data, checksum.
                byte[] record = Convert.FromHexString(line[1..]);
                if (record[3] == 0)
                {
                    payload.AddRange(record[4..^1]);
                }
            }
            RawPayload = maxLength < 0 ? [.. payload] : [.. payload.Take(maxLength)];
        }
    }
}
