// Stand-in for RJCP.SerialPortStream (RJCP.IO.Ports), which no registry here serves: the members
// this project calls, handed on to System.IO.Ports.SerialPort.
using System;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    /// <summary>
    /// default(StopBits) 为一位停止位
    /// </summary>
    public enum StopBits
    {
        One,
        Two
    }

    public class SerialPortStream : IDisposable
    {
        private readonly System.IO.Ports.SerialPort _port;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            // Any stop-bits value other than Two opens the port with one stop bit; this stub's
            // StopBits has no one-and-a-half member, unlike RJCP's, which has One5.
            _port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data,
                stopbits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One);
        }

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

        public bool IsOpen => _port.IsOpen;

        public int BytesToRead => _port.BytesToRead;

        public void Open() => _port.Open();

        public void Close() => _port.Close();

        public void DiscardInBuffer() => _port.DiscardInBuffer();

        public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

        public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);

        public void Dispose() => _port.Dispose();
    }
}
