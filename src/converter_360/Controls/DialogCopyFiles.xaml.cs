/*
 * Copies each dropped COM stream in turn into a temp file once the window first renders, then
 * closes the window. The copy loop yields after every block, so Cancel or closing the window can
 * set the shared _cancelled flag, which the loop checks between blocks and between streams. A copy
 * stopped part way is deleted, while copies finished earlier stay on disk and in ImportedFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Threading;
using converter_360.Utils;
using Prism.Events;

namespace converter_360.Controls
{
    /// <summary>
    /// Copies files dropped from a device, which arrive as streams with no path, into the user's
    /// temp folder, showing its progress, and closes itself when done. ImportedFiles lists the
    /// copies. The streams are read on the UI thread that received them, a block at a time.
    /// </summary>
    public partial class DialogCopyFiles : Window
    {
        private const int BlockSize = 1 << 20;
        private readonly IStream[] _streams;
        private bool _cancelled;

        public List<string> ImportedFiles { get; } = new List<string>();

        public DialogCopyFiles(IStream[] streams, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _streams = streams;
            Loaded += (sender, e) => eventAggregator?.GetEvent<DialogOpened>().Publish();
            // Any way of closing counts as cancelling, so the copy stops after its current block.
            Closing += (sender, e) => _cancelled = true;
            Closed += (sender, e) => eventAggregator?.GetEvent<DialogClosed>().Publish();
        }

        private async void Window_OnContentRendered(object sender, EventArgs e)
        {
            var buffer = new byte[BlockSize];
            // Read reports its byte count through unmanaged memory, so this native int is freed in
            // finally.
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                for (int i = 0; i < _streams.Length && !_cancelled; i++)
                {
                    _streams[i].Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, 0);
                    // A stream with no name gets a random file name; FileMode.Create overwrites a
                    // temp file of the same name.
                    string name = string.IsNullOrEmpty(stat.pwcsName) ? Path.GetRandomFileName() : Path.GetFileName(stat.pwcsName);
                    string path = Path.Combine(Path.GetTempPath(), name);
                    FileText.Text = name;
                    long copied = 0;
                    using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        while (!_cancelled)
                        {
                            _streams[i].Read(buffer, buffer.Length, read);
                            int count = Marshal.ReadInt32(read);
                            // A read of zero bytes marks the end of the stream.
                            if (count == 0) break;
                            file.Write(buffer, 0, count);
                            copied += count;
                            // Overall fraction done: for stream i=1 of 4, half copied, (1 + 0.5) /
                            // 4 = 0.375. An unknown size keeps it at i / 4.
                            Progress.Value = stat.cbSize > 0 ? (i + (double)copied / stat.cbSize) / _streams.Length : (double)i / _streams.Length;
                            // Lets the window draw and take the Cancel click between blocks.
                            await Dispatcher.Yield(DispatcherPriority.Background);
                        }
                    }
                    if (_cancelled)
                        System.IO.File.Delete(path);
                    else
                        ImportedFiles.Add(path);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
            // On cancel the window is already closing, so Close is not called again.
            if (!_cancelled)
                Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
