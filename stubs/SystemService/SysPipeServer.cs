// Stand-in for the program's system service at the other end of the sys pipe: prints each line
// that the module sends and sends the lines it is given.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using StandIns;

namespace SystemService
{
    public class SysPipeServer
    {
        private readonly string _pipeName;
        private readonly object _lock = new object();
        private NamedPipeServerStream _pipe;
        private StreamWriter _writer;

        public SysPipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Waits for the module in the background, again each time the connection ends.
        /// </summary>
        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends one line to the module; false when no module is connected.
        /// </summary>
        public bool Send(string line)
        {
            lock (_lock)
            {
                StandIn.Record("System service sends " + line + (_writer == null ? " (no module connected)" : string.Empty));
                _writer?.WriteLine(line);
                return _writer != null;
            }
        }

        /// <summary>
        /// The service drops the module's connection, as a restart of the service would.
        /// </summary>
        public void Disconnect()
        {
            StandIn.Record("System service drops the connection");
            lock (_lock)
            {
                _pipe?.Dispose();
            }
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        pipe.WaitForConnection();
                        var reader = new StreamReader(pipe);
                        lock (_lock)
                        {
                            _pipe = pipe;
                            _writer = new StreamWriter(pipe) { AutoFlush = true };
                        }
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            StandIn.Record("System service received " + line);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                lock (_lock)
                {
                    _pipe = null;
                    _writer = null;
                }
            }
        }
    }
}
