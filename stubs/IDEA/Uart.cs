// Replacement of the host framework's serial port class, over System.IO.Ports.SerialPort.
using System.IO.Ports;
using System.Text;

namespace IDEA.Comm.Uart
{
    public class Uart
    {
        private readonly SerialPort _port = new() { ReadTimeout = 1000, WriteTimeout = 1000 };

        public bool IsOpen => _port.IsOpen;
        public bool IsDataAvailable => _port.BytesToRead > 0;

        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        /// <summary>
        /// The delimiter ends every line read; a null encoding means ASCII.
        /// </summary>
        public void SetProperties(string portName, int baudrate, string delimiter, Encoding? encoding)
        {
            _port.PortName = portName;
            _port.BaudRate = baudrate;
            _port.NewLine = delimiter;
            _port.Encoding = encoding ?? Encoding.ASCII;
        }

        public void Open(bool discardBuffers)
        {
            _port.Open();
            if (discardBuffers)
            {
                FlushBuffers();
            }
        }

        public void Close() => _port.Close();

        public void FlushBuffers()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public bool SendString(string message)
        {
            try
            {
                _port.Write(message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the message and reads one line; a timeout gives an empty string.
        /// </summary>
        public string SendReceiveString(string message)
        {
            try
            {
                return SendReceiveStringEx(message);
            }
            catch (TimeoutException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the message and reads one line without its delimiter; throws TimeoutException.
        /// </summary>
        public string SendReceiveStringEx(string message)
        {
            _port.Write(message);
            return _port.ReadLine();
        }

        public string ReadTo(string value) => _port.ReadTo(value);

        public string ReadExisting() => _port.ReadExisting();
    }
}
