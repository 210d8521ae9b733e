using System;
using System.IO;
using System.IO.Pipes;

namespace converter_360.Utils
{
    /// <summary>
    /// A later instance's end of the single-instance hand-over: it sends its file to the first
    /// instance.
    /// </summary>
    public static class Client
    {
        public static void SetupClient(string path)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Server.PipeName, PipeDirection.Out))
                {
                    pipe.Connect(5000);
                    using (var writer = new StreamWriter(pipe))
                    {
                        writer.Write(path);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                // The first instance is closing or does not answer: the file is not handed over.
            }
        }
    }
}
