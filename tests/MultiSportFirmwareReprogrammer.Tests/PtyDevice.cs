/*
 * Runs socat to make two linked pseudo-terminals. One path goes to the code under test, and the
 * other stays open here as a serial port. A background thread reads everything sent into a shared
 * buffer and, under the same lock, writes any registered reply whose request appears. Tests poll
 * that buffer with WaitFor and clear it between steps. Dispose stops the thread before it closes
 * the port and kills socat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace MultiSportFirmwareReprogrammer.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: the program opens Path, and the test plays the device on the
    /// other end, reading what the program sends and writing the device's replies.
    /// </summary>
    internal sealed class PtyDevice : IDisposable
    {
        private readonly Process _socat;
        private readonly SerialPort _peer;
        private readonly Thread _reader;
        private readonly List<byte> _received = new List<byte>();
        /// <summary>
        /// Request and reply pairs, checked in the order they were added and guarded by the
        /// _received lock, like the buffer.
        /// </summary>
        private readonly List<Tuple<byte[], byte[]>> _answers = new List<Tuple<byte[], byte[]>>();
        /// <summary>
        /// The index in _received where the next request search starts, just past the last request
        /// answered, so that each request is answered once. Clear sets it back to 0.
        /// </summary>
        private int _answeredUpTo;
        private volatile bool _open = true;

        public PtyDevice()
        {
            // A fresh name for each instance, so that devices in different tests never share
            // links.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "msfr-" + Guid.NewGuid().ToString("N"));
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Path} pty,raw,echo=0,link={Path}.peer") { UseShellExecute = false });
            // socat creates the links on its own time, so the code waits up to 5 s for both before
            // opening the peer.
            if (!SpinWait.SpinUntil(() => File.Exists(Path) && File.Exists(Path + ".peer"), 5000))
            {
                throw new InvalidOperationException("socat did not make the pseudo-terminal pair.");
            }
            // The 100 ms read timeout lets the read loop notice soon after Dispose that _open has
            // turned false.
            _peer = new SerialPort(Path + ".peer") { ReadTimeout = 100 };
            _peer.Open();
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        public string Path { get; }

        /// <summary>
        /// Everything the program sent since the last Clear.
        /// </summary>
        public byte[] Received
        {
            get { lock (_received) { return _received.ToArray(); } }
        }

        public void Write(params byte[] bytes) => _peer.Write(bytes, 0, bytes.Length);

        public void Clear()
        {
            lock (_received)
            {
                _received.Clear();
                _answeredUpTo = 0;
            }
        }

        /// <summary>
        /// From now on, each time the program sends request, the device writes reply.
        /// </summary>
        public void AnswerTo(byte[] request, byte[] reply)
        {
            lock (_received) { _answers.Add(Tuple.Create(request, reply)); }
        }

        /// <summary>
        /// Waits until what the program sent fulfils the condition, and gives it.
        /// </summary>
        public byte[] WaitFor(Func<byte[], bool> condition, int milliseconds = 5000)
        {
            byte[] received = null;
            // The snapshot the condition last saw is kept, so the caller gets exactly the bytes
            // that met it, not a later and longer read.
            Assert(SpinWait.SpinUntil(() => condition(received = Received), milliseconds),
                "the program did not send what the device waited for; it sent " + BitConverter.ToString(Received));
            return received;
        }

        /// <summary>
        /// Waits until the program has sent these bytes, and gives where they start.
        /// </summary>
        public int WaitFor(params byte[] bytes)
        {
            var received = WaitFor(r => IndexOf(r, bytes, 0) >= 0);
            // Searches the same snapshot again, so the index matches the bytes WaitFor returned.
            return IndexOf(received, bytes, 0);
        }

        public static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            // When the pattern is longer than the data, the loop never runs and -1 is returned.
            for (var i = start; i <= data.Length - pattern.Length; i++)
            {
                if (data.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                {
                    return i;
                }
            }
            return -1;
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                // Throwing xUnit's own exception makes a timeout show up as a test failure
                // carrying this message.
                throw new Xunit.Sdk.XunitException(message);
            }
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            while (_open)
            {
                int count;
                try
                {
                    count = _peer.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means nothing arrived, so the loop goes round and checks
                    // _open again.
                    continue;
                }
                catch (Exception)
                {
                    // Any other error, such as the port being closed, ends the thread.
                    return;
                }
                lock (_received)
                {
                    _received.AddRange(buffer.Take(count));
                    foreach (var answer in _answers)
                    {
                        // For example, once 81 1f 00 00 has arrived at index 0 and is registered,
                        // its reply is written and _answeredUpTo becomes 4, so those bytes are not
                        // answered again.
                        var at = IndexOf(_received.ToArray(), answer.Item1, _answeredUpTo);
                        if (at >= 0)
                        {
                            _answeredUpTo = at + answer.Item1.Length;
                            Write(answer.Item2);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            _open = false;
            // The join returns within about one read timeout, and the port is closed only after
            // the loop has stopped reading it.
            _reader.Join();
            _peer.Close();
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
