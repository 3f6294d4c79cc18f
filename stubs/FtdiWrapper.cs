// Stand-in for the FTDI wrapper library (namespace LanviTia.FtdiWrapper), which cannot be had
// here. OpenDevice opens, as a serial port, the TTY that the FTDI settings give for the serial
// number (see FtdiSettings.cs); only the members that the program calls are here.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Stubs;

namespace LanviTia.FtdiWrapper
{
    /// <summary>
    /// The bytes that one read brought.
    /// </summary>
    public class ReadEventArgs : EventArgs
    {
        public ReadEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class FtdiDeviceWrapper
    {
        private SerialPort _port;
        private string _serialNumber;
        private Thread _readThread;
        private volatile bool _reading;

        /// <summary>
        /// Raised on the read thread with the bytes that arrive.
        /// </summary>
        public event EventHandler<ReadEventArgs> ReadEvent;

        public bool IsInitialized()
        {
            return _port != null && _port.IsOpen;
        }

        public string GetSerialNumber()
        {
            return _serialNumber;
        }

        public void OpenDevice(string serialNumber)
        {
            string tty;
            bool isComPort;
            if (!FtdiSettings.TryGetTty(serialNumber, out tty, out isComPort))
            {
                throw new IOException("No FTDI adapter with serial number " + serialNumber + ".");
            }
            _port = new SerialPort(tty);
            _port.Open();
            _serialNumber = serialNumber;
        }

        public void SetBaudRate(uint baudRate)
        {
            _port.BaudRate = (int)baudRate;
        }

        /// <summary>
        /// 8 data bits, no parity, one stop bit.
        /// </summary>
        public void SetDataCharacteristicsToDefaults()
        {
            _port.DataBits = 8;
            _port.Parity = Parity.None;
            _port.StopBits = StopBits.One;
        }

        public void SetFlowControlToNone()
        {
            _port.Handshake = Handshake.None;
        }

        /// <summary>
        /// A TTY has no latency timer, so there is nothing to set.
        /// </summary>
        public void SetLatency(byte latency)
        {
        }

        /// <summary>
        /// Timeouts in milliseconds; 0 waits without end.
        /// </summary>
        public void SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            _port.ReadTimeout = readTimeout == 0 ? SerialPort.InfiniteTimeout : (int)readTimeout;
            _port.WriteTimeout = writeTimeout == 0 ? SerialPort.InfiniteTimeout : (int)writeTimeout;
        }

        public void StartReadThread()
        {
            _reading = true;
            _readThread = new Thread(ReadLoop) { IsBackground = true };
            _readThread.Start();
        }

        public void Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        public void CloseDevice()
        {
            _reading = false;
            if (_readThread != null && _readThread != Thread.CurrentThread)
            {
                _readThread.Join();
            }
            _readThread = null;
            if (_port != null)
            {
                _port.Close();
            }
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            while (_reading)
            {
                int count;
                try
                {
                    count = _port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                var handler = ReadEvent;
                if (count > 0 && handler != null)
                {
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    handler(this, new ReadEventArgs(data));
                }
            }
        }
    }
}
