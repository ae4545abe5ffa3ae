/*
 * Keeps one connection to the system service's named pipe on a single background thread. The
 * thread starts when the first handler is added to OnConnected. SendToServer writes through a
 * shared writer that exists only while connected, so a send made between connections is logged and
 * dropped. Each incoming line is parsed on that same thread and raised as OnCommandReceived.
 * _writerLock guards both the writer and the creation of the thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using MIRIVO.Cross.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIRIVO.Bg.CommonLib.BackgroundSysPipe
{
    /// <summary>
    /// The background modules' client of the system service's named pipe. Once a handler is added
    /// to OnConnected it connects in the background, and again each time the pipe breaks. Each
    /// message is one line of JSON, a CommandEventArgs.
    /// </summary>
    public static class SysPipeClientBackgroundApp
    {
        public const string PipeName = "MirivoSysPipe";
        private const int _reconnectDelay = 1000;
        /// <summary>
        /// The lock also guards the thread's creation, so two handlers added at the same moment
        /// still start only one thread.
        /// </summary>
        private static readonly object _writerLock = new object();
        private static StreamWriter _writer;
        private static Thread _thread;
        private static EventHandler _onConnected;

        /// <summary>
        /// Raised on each connect.
        /// </summary>
        public static event EventHandler OnConnected
        {
            add
            {
                _onConnected += value;
                lock (_writerLock)
                {
                    if (_thread == null)
                    {
                        // Marked as a background thread so that it does not keep the process
                        // alive.
                        _thread = new Thread(Run) { IsBackground = true };
                        _thread.Start();
                    }
                }
            }
            remove
            {
                _onConnected -= value;
            }
        }

        public static event EventHandler<CommandEventArgs> OnCommandReceived;

        public static void SendToServer(Command command, object content)
        {
            // ContentType travels with the content so the receiver can turn it back into its type,
            // as Run does. A null content sends a null type.
            var line = JsonConvert.SerializeObject(new CommandEventArgs { Command = command, ContentType = content?.GetType(), Content = content });
            lock (_writerLock)
            {
                if (_writer == null)
                {
                    BgLoggingHelper.Log($"SysPipeClientBackgroundApp is not connected, {command} is not sent", LoggingLevel.Warning);
                    return;
                }
                _writer.WriteLine(line);
            }
        }

        private static void Run()
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        // Connect blocks until the server's pipe exists.
                        pipe.Connect();
                        var reader = new StreamReader(pipe);
                        lock (_writerLock)
                        {
                            // AutoFlush makes each WriteLine reach the pipe at once, without
                            // waiting for a buffer to fill.
                            _writer = new StreamWriter(pipe) { AutoFlush = true };
                        }
                        // Raised only after the writer is set, so a handler can send right away.
                        _onConnected?.Invoke(null, EventArgs.Empty);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var args = JsonConvert.DeserializeObject<CommandEventArgs>(line);
                            if (args.Content != null && args.ContentType != null)
                            {
                                // JSON returns the content as a generic token, which is converted
                                // back into ContentType. For example, a bool sent as true comes
                                // back as a bool.
                                args.Content = JToken.FromObject(args.Content).ToObject(args.ContentType);
                            }
                            OnCommandReceived?.Invoke(null, args);
                        }
                    }
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log("SysPipeClientBackgroundApp: " + e.Message, LoggingLevel.Warning);
                }
                // The writer is cleared after every end of a connection, whether normal or thrown.
                // Sends then log instead of writing to a closed pipe, and the loop retries after
                // 1000 ms.
                lock (_writerLock)
                {
                    _writer = null;
                }
                BgLoggingHelper.Log("SysPipeClientBackgroundApp disconnected", LoggingLevel.Info);
                Thread.Sleep(_reconnectDelay);
            }
        }
    }
}
