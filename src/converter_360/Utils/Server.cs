using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace converter_360.Utils
{
    /// <summary>
    /// The first instance's end of the single-instance hand-over: it receives the file paths that
    /// later instances send over a named pipe and raises App.FileReceived with each, on its own
    /// thread.
    /// </summary>
    public static class Server
    {
        internal const string PipeName = "converter_360-{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}";
        private static NamedPipeServerStream _pipe;
        private static volatile bool _stopped;

        public static void SetupServer()
        {
            _stopped = false;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Unregister()
        {
            _stopped = true;
            _pipe?.Dispose();
        }

        private static void Listen()
        {
            while (!_stopped)
            {
                try
                {
                    // Asynchronous, so that closing the pipe ends the wait for a connection.
                    using (_pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        _pipe.WaitForConnection();
                        var path = new StreamReader(_pipe).ReadToEnd();
                        if (!string.IsNullOrEmpty(path))
                        {
                            App.FileReceived?.Invoke(null, path);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // Unregister closed the pipe, or a client left before it sent its path.
                }
            }
        }
    }
}
