/*
 * Code-behind for the main window: it turns user actions (import dialog, drag and drop, the Delete
 * key, row selection, start, pause and cancel, destination browsing, the language menu) into calls
 * on the BaseMainVM that serves as data context, and it shows or hides the preview popup when the
 * view model raises its preview events. A drop is read in one of two ways: as plain file paths, or
 * as virtual files described by FileGroupDescriptorW, whose contents are fetched one by one
 * through the COM IDataObject and handed over as IStream objects. The layout handlers keep the
 * popup placed over the preview host and switch overflowing text to its alternate display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using converter_360.Controls;
using converter_360.Utils;
using log4net;
using Ookii.Dialogs.Wpf;
using Prism.Events;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
namespace converter_360
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Taken from the view model in the constructor and passed on to dialogs such as the cancel
        /// confirmation.
        /// </summary>
        public IEventAggregator EventAggregator { get; set; }
        /// <summary>
        /// InitializeComponent must run before anything else, because the later lines use the named
        /// elements PreviewHost and myPopup. Opening and loading a preview both show the popup and
        /// host. Closing hides the host with Hidden, so it keeps its layout space.
        /// </summary>
        public MainWindow(BaseMainVM baseMainVM, EventAggregator eventAggregator = null)
        {
            
            
            InitializeComponent();
            VM = baseMainVM;
            EventAggregator = baseMainVM.EventAggregator;
            DataContext = VM; 
            PreviewHost.LayoutUpdated += PreviewHost_LayoutUpdated;
            VM.OnPreviewOpened += (object sender, EventArgs args) =>
            {
                myPopup.IsOpen = true;
                PreviewHost.Visibility = Visibility.Visible;
            };
            VM.OnPreviewLoaded += (object sender, EventArgs args) =>
            {
                myPopup.IsOpen = true;
                PreviewHost.Visibility = Visibility.Visible;
            };
            VM.OnPreviewClosed+= (object sender, EventArgs args) =>
            {
                myPopup.IsOpen = false;
                PreviewHost.Visibility = Visibility.Hidden;
            };
            
        }

        private void VM_OnMediaStarted(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Moving the popup's horizontal offset by one and back makes the popup recompute its
        /// position, so it follows the preview host after each layout pass.
        /// </summary>
        private void PreviewHost_LayoutUpdated(object sender, EventArgs e)
        {
            var originalHO = myPopup.HorizontalOffset;
            myPopup.HorizontalOffset = originalHO + 1;
            myPopup.HorizontalOffset = originalHO;
        }

        BaseMainVM VM { get; set; }
     
        #region UI callbacks
        /// <summary>
        /// Several files may be picked. The ShowDialog result is ignored, so a cancelled dialog is
        /// recognised only by an empty FileNames array.
        /// </summary>
        private void ImportClick(object sender, RoutedEventArgs e)
        {
           
            VistaOpenFileDialog dialog = new VistaOpenFileDialog();
            dialog.Multiselect = true;
            dialog.ShowReadOnly = true;
            dialog.CheckFileExists = true;
            dialog.ShowDialog();
            if(dialog.FileNames.Length != 0){
                VM.AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Wraps a global memory handle in a COM IStream. The boolean decides whether releasing the
        /// stream also frees the handle.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out System.Runtime.InteropServices.ComTypes.IStream stream);

        /// <summary>
        /// A FileDrop with real paths goes straight to AddFiles. Any other drop is treated as
        /// virtual files and read below.
        /// </summary>
        private void UIElement_OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
               
                var filepath = e.Data.GetData(DataFormats.FileDrop) as string[];
       
                VM.AddFiles(filepath);
                return;
            }

            // The first four bytes of FileGroupDescriptorW hold the item count as an unsigned
            // integer. For example, bytes 02 00 00 00 give 2. A drop with no descriptor, or with a
            // count of zero, is ignored.
            byte[] countBytes = new byte[4];
            System.IO.MemoryStream groupDescriptor = (System.IO.MemoryStream)e.Data.GetData("FileGroupDescriptorW");
            if (groupDescriptor == null)
            {
                return;
            }
            groupDescriptor.Read(countBytes, 0, countBytes.Length);
            groupDescriptor.Close();
            uint length = System.BitConverter.ToUInt32(countBytes, 0);
            if (length == 0)
            {
                return;
            }

            // The WPF data object is cast to the COM interface so each item's FileContents can be
            // requested by index, which the managed GetData cannot do.
            IDataObject dataObject = e.Data as IDataObject;

            FORMATETC formatetc = new FORMATETC();
		    
		    formatetc.cfFormat = (short)DataFormats.GetDataFormat("FileContents").Id;
		    
		    formatetc.dwAspect = DVASPECT.DVASPECT_CONTENT;
		    
		    formatetc.ptd = IntPtr.Zero;
            
		    // Either medium is accepted; the branch inside the loop handles each one.
		    formatetc.tymed = TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM;

		    var listOfStreams= new List<System.Runtime.InteropServices.ComTypes.IStream>();
		    STGMEDIUM medium = new STGMEDIUM();
            // lindex picks the i-th item named in the descriptor, so items are fetched in
            // descriptor order.
            for (int i = 0; i < length; i++)
            {
                 formatetc.lindex = i;
                dataObject.GetData(ref formatetc, out medium);
                System.Runtime.InteropServices.ComTypes.IStream stream;
                // Contents in global memory are read through a stream over it, which frees the
                // memory on release unless the source keeps it.
                if (medium.tymed == TYMED.TYMED_HGLOBAL)
                {
                    Marshal.ThrowExceptionForHR(CreateStreamOnHGlobal(medium.unionmember, medium.pUnkForRelease == null, out stream));
                }
                else
                {
                    // For a stream medium, a managed wrapper is obtained and then the native
                    // reference held by the medium is released; the wrapper keeps its own
                    // reference.
                    stream = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember);

                    Marshal.Release(medium.unionmember);
                }
                listOfStreams.Add(stream);
            }
            // The view model receives one stream for each dropped item, in the same order.
            VM.AddFiles(listOfStreams.ToArray());
           

        }

        /// <summary>
        /// The selection is copied before the await, because removing items changes SelectedItems
        /// while the loop runs. Nothing is removed unless the view model confirms.
        /// </summary>
        private async void UIElement_OnPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if(e.Key == Key.Delete) { 
                var selectedItems = new List<IFile>(mainGrid.SelectedItems.Cast<IFile>());
                var shouldDelete = await VM.ShouldDeleteFiles(selectedItems);
                if(!shouldDelete) return;
                foreach(var selectedItem in selectedItems) {
                    VM.FilesRemove(selectedItem);
                    
                }
               
            }
        }

        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a row only opens a preview while no export is running, when the status
            // is Importing.
            if (VM.Status != GlobalStatus.Importing) return;
            var added= e.AddedItems;
            if (added.Count > 0)
            {
                // The preview is rendered into the native window that hosts the canvas's first
                // child. Its handle goes to OpenMedia. Only the first newly selected item is
                // opened, and nothing happens if there is no HwndSource.
                var window = PresentationSource.FromVisual(canvas.Children[0]) as HwndSource;
                if (window != null)
                {
                    IFile file = added[0] as IFile;
                    var result = VM.OpenMedia(file, window.Handle);
                    // When the media cannot be opened, it is closed and an unsupported-decoding
                    // dialog is shown instead of starting playback.
                    if (!result)
                    {
                        VM.CloseMedia();
                        VM.ShowDialogDecodeNotSupported();
                        return;
                    }
                    VM.PlayMedia(); 
                }
            }
           
        }
        #endregion

        #region UI events
        /// <summary>
        /// Destination changes only when the dialog returns true; a cancelled or null result keeps
        /// the current value.
        /// </summary>
        private void BrowseClick(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog dial = new VistaFolderBrowserDialog();
            var result = dial.ShowDialog();
            if (result is true)
            {
                VM.Destination = dial.SelectedPath;
            }
            
        }

        /// <summary>
        /// The start button toggles. Importing or ExportingPaused starts processing, Exporting
        /// pauses it, and Idle does nothing.
        /// </summary>
        private void StartClick(object sender, RoutedEventArgs e)
        {
            switch (VM.Status)
            {
                case GlobalStatus.Idle:
                    break;
                case GlobalStatus.Importing:
                case GlobalStatus.ExportingPaused:
                    VM.StartProcessing();
                    break;
                case GlobalStatus.Exporting:
                    VM.PauseProcessing();
                    break;
                    
                
            }
        }

        public App CurrApp => Application.Current as App;

        #endregion

        #region switch languages

        

        /// <summary>
        /// Each language handler passes one culture name to App.SetCulture, which applies it.
        /// </summary>
        private void SwitchEnglish(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("en-US");
        }

        private void SwitchRussian(object sender, RoutedEventArgs e)
        {
            
            CurrApp.SetCulture("ru-RU");
        }

        private void SwitchGerman(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("de-DE");
        }

        private void SwitchSpain(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("es-ES");
        }

        private void SwitchFrench(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("fr-FR");
        }

        private void SwitchItalian(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("it-IT");
        }

        private void SwitchJapan(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("ja-JP");
        }

        private void SwitchKorean(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("ko-KR");
        }

        private void SwitchBrazilean(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("pt-BR");
        }

        private void SwitchSvedesh(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("sv-SE");
        }

        private void SwitchChinese(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("zh-CN");
        }

        private void SwitchTaiwanese(object sender, RoutedEventArgs e)
        {
            CurrApp.SetCulture("zh-TW");
        }

        #endregion

        /// <summary>
        /// The exit menu item shuts down the whole application, not only this window.
        /// </summary>
        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// While something is dragged over the window, the drop hint is shown and both grids are
        /// hidden through opacity rather than visibility, so the layout does not change.
        /// </summary>
        private void UIElement_OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            Console.WriteLine("Drag over");
            dropMe.Opacity = 1.0;  
            gridBottom.Opacity = 0.0;  
            mainGrid.Opacity = 0.0;  
        }

        /// <summary>
        /// Reverses the drag-over state when the drag leaves.
        /// </summary>
        private void UIElement_OnDragLeave(object sender, DragEventArgs e)
        {
            Console.WriteLine("Drag leave");
            dropMe.Opacity = 0.0;  
            gridBottom.Opacity = 1.0;  
            mainGrid.Opacity = 1.0;  
        }

        

        private static ILog log = log4net.LogManager.GetLogger(typeof(App));
           
        private static Action EmptyDelegate = delegate () { };



        private void FailedImport_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            VM.HideFailedImportDialog();
        }

        /// <summary>
        /// Runs the view model's delete-all command with no parameter.
        /// </summary>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            VM.DeleteAll.Execute(null);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            
            Process.Start("https://vendor.example/help/ContactUs");
        }

        /// <summary>
        /// The dialog completes the TaskCompletionSource with the user's answer. Result is read
        /// after the modal ShowDialog returns, so it only returns at once if the dialog has set it
        /// by then.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            var completionSource = new TaskCompletionSource<bool>();
            DialogYesNo myDialog = new DialogYesNo(completionSource, 
                JalteTor.Resources.Localization.LOC_EXPORTER_BUTTON_CANCEL_EXPORT,
                JalteTor.Resources.Localization.LOC_EXPORTER_BUTTON_CANCEL_EXPORT_DESC,
                JalteTor.Resources.Localization.LOC_EXPORTER_BUTTON_CANCEL_EXPORT_KEEP,
                JalteTor.Resources.Localization.LOC_EXPORTER_BUTTON_CANCEL_EXPORT_CANCEL,
                width: 167,
                height: 364,
                eventAggregator: EventAggregator);
            myDialog.ShowDialog();

            // On a false answer, the file list is cleared and then processing is stopped. Any
            // exception from either call is ignored, and the window stays open.
            if (!completionSource.Task.Result)
            {
                try
                {
                    VM.ClearFiles();
                    VM.StopProcessing(); 
                }
                catch (Exception)
                {

                }
            }
            
        }

        /// <summary>
        /// Does the same as clicking the failed-import panel.
        /// </summary>
        private void CloseFailedImport(object sender, RoutedEventArgs e)
        {
            VM.HideFailedImportDialog();
        }

        /// <summary>
        /// Shows the ellipsis marker only while the text is wider than the visible box.
        /// </summary>
        private void TextBox1_OnLayoutUpdated(object sender, EventArgs e)
        {
            if (TextBox1.ExtentWidth > TextBox1.ActualWidth)
            {
                threeDots.Visibility = Visibility.Visible;
            }
            else
            {
                threeDots.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When the destination path overflows, the alternate stack panel is shown instead. The
        /// block becomes Hidden rather than Collapsed, so it keeps its width and the next layout
        /// pass can still compare its widths.
        /// </summary>
        private void DestinationBlock_OnLayoutUpdated(object sender, EventArgs e)
        {
            if (DestinationBlock.ExtentWidth > DestinationBlock.ActualWidth)
            {
                DestinationBlock.Visibility = Visibility.Hidden;
                DestinationStackPanel.Visibility = Visibility.Visible;
            }
            else
            {
                DestinationBlock.Visibility = Visibility.Visible;
                DestinationStackPanel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
