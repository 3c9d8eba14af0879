// STAND-IN for System.IO.Ports.SerialPort, compiled into the terminal off Windows only.
// Mono's SerialPort never raises DataReceived and cannot open a pseudo-terminal (it fails
// setting RTS/DTR), so the simulated instrument behind a socat pty pair could not be reached.
// This class keeps only the members the terminal calls: it puts the tty into raw mode with
// stty (reads return after 0.1 s without data), reads it on a background thread with a
// FileStream and raises DataReceived from that thread, like the real port does.
// Parity, StopBits and SerialDataReceivedEventArgs are System.dll's own types.
using System.Diagnostics;
using System.Reflection;

namespace System.IO.Ports
{
    public class SerialPort
    {
        readonly string _name;
        readonly int _baud;
        readonly Queue<byte> _rx = new Queue<byte>();
        volatile FileStream _fs;
        Thread _reader;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            // Only 8N1 is set up (what the terminal asks for); the others stay at stty's raw defaults.
            _name = portName; _baud = baudRate;
        }

        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;
        public event SerialDataReceivedEventHandler DataReceived;
        public bool IsOpen => _fs != null;
        public int BytesToRead { get { lock (_rx) return _rx.Count; } }

        /// <summary>Like Mono: /dev/ttyS*, /dev/ttyUSB*, /dev/ttyACM*.</summary>
        public static string[] GetPortNames()
        {
            try
            {
                return Directory.GetFiles("/dev/", "tty*")
                    .Where(d => d.StartsWith("/dev/ttyS") || d.StartsWith("/dev/ttyUSB") || d.StartsWith("/dev/ttyACM"))
                    .OrderBy(d => d, StringComparer.Ordinal).ToArray();
            }
            catch { return new string[0]; }
        }

        public void Open()
        {
            if (_fs != null) throw new InvalidOperationException("The port is already open.");
            if (!File.Exists(_name)) throw new IOException("The port '" + _name + "' does not exist.");
            var psi = new ProcessStartInfo("stty", "-F " + _name + " " + _baud + " cs8 -parenb -cstopb raw -echo min 0 time 1")
            { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(err.Trim().Length > 0 ? err.Trim() : "stty failed on " + _name);
            }
            _fs = new FileStream(_name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            lock (_rx) _rx.Clear();
            var fs = _fs;
            _reader = new Thread(() => ReadLoop(fs)) { IsBackground = true, Name = "SerialPort " + _name };
            _reader.Start();
        }

        void ReadLoop(FileStream fs)
        {
            var buf = new byte[4096];
            while (fs == _fs)
            {
                int n;
                try { n = fs.Read(buf, 0, buf.Length); }
                catch { break; }
                // 0: the 0.1 s read timeout passed, or the other end hung up.
                if (n <= 0) { Thread.Sleep(10); continue; }
                if (fs != _fs) break;
                lock (_rx) { for (int i = 0; i < n; i++) _rx.Enqueue(buf[i]); Monitor.PulseAll(_rx); }
                try { DataReceived?.Invoke(this, CharsArgs); } catch { }
            }
        }

        static readonly SerialDataReceivedEventArgs CharsArgs = (SerialDataReceivedEventArgs)typeof(SerialDataReceivedEventArgs)
            .GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)[0]
            .Invoke(new object[] { SerialData.Chars });

        public int Read(byte[] buffer, int offset, int count)
        {
            if (_fs == null) throw new InvalidOperationException("The port is closed.");
            lock (_rx)
            {
                if (_rx.Count == 0 && !Monitor.Wait(_rx, ReadTimeout < 0 ? Timeout.Infinite : ReadTimeout) && _rx.Count == 0)
                    throw new TimeoutException("The operation has timed out.");
                int n = 0;
                while (n < count && _rx.Count > 0) buffer[offset + n++] = _rx.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var fs = _fs;
            if (fs == null) throw new InvalidOperationException("The port is closed.");
            fs.Write(buffer, offset, count);   // a hung-up pty answers EIO → IOException
            fs.Flush();
        }

        public void Close()
        {
            var fs = _fs;
            if (fs == null) return;
            _fs = null;
            // Wait for the reader's pending read (at most 0.1 s) so it cannot take bytes meant
            // for a port opened again right after.
            if (_reader != null && _reader != Thread.CurrentThread) _reader.Join(500);
            _reader = null;
            try { fs.Dispose(); } catch { }
        }
    }
}
