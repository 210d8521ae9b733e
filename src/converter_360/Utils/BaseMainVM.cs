/*
 * A WPF view model base for a 360 video exporter. It keeps the file list and export settings,
 * previews one file through a player engine, and exports files one at a time through a separate
 * exporter engine. The constructor lets only one process run. It loads saved settings from a JSON
 * file, and Current_Exit writes them back. StartProcessing copies Files into FilesQueue, and
 * ProcessFile sets up the engine for the head of that queue. The engine's finished and error
 * callbacks run on the dispatcher and call ProcessNextFile, which drops the head and repeats until
 * the queue is empty. Invalid Prefix or custom-resolution input adds a key to the errors set,
 * which drives FormValid, and the setter throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ninject;
using Player;
using System.Windows;
using System.Diagnostics;
using converter_360.Controls;
using JalteTor.Resources;
using Localization = JalteTor.Resources.Localization;
using Prism.Events;
using System.Runtime.InteropServices.ComTypes;
using Newtonsoft.Json;
using System.Threading;
using System.Reflection;

namespace converter_360.Utils
{
    /// <summary>
    /// Abstract, and subclasses can override StartProcessing, PauseProcessing and StopProcessing.
    /// </summary>
    public abstract class BaseMainVM : BaseVM
    {

        private String _destination;
        private String _prefix;
        private String _startTimeTc;
        private String _stopTimeTc;
        private Resolution _resolution;
        private uint _customResolutionWidth;
        private uint _customResolutionHeigth;
        private bool _horizonLevel;
        private bool _northLock;
        private bool _ambisonicAudio;
        private Player.Codec _codec = Player.Codec.CINEFORM;
        /// <summary>
        /// Backing field for Files. Code in this class goes through the Files property, so its
        /// change notification is raised when the list is replaced.
        /// </summary>
        public ObservableCollection<IFile> _files;

        /// <summary>
        /// OnPreviewOpened and OnPreviewClosed are invoked by OpenMedia and CloseMedia.
        /// OnPreviewLoaded is invoked when a loading preview is paused on its first frame.
        /// </summary>
        public EventHandler OnPreviewOpened;
        public EventHandler OnPreviewLoaded;
        public EventHandler OnPreviewClosed;
        public EventHandler<String> FileSelected;

        /// <summary>
        /// Preview engine. OpenMedia creates it on first use and CloseMedia releases it and sets it
        /// back to null.
        /// </summary>
        private EngineBase _player;
        /// <summary>
        /// Export engine. StartProcessing creates it for each run, and ProcessFile releases it and
        /// sets it to null once the queue runs empty.
        /// </summary>
        private EngineBase _engineBase;
        /// <summary>
        /// Null until the first StartProcessing. Its head is the file being exported.
        /// ProcessNextFile replaces the list rather than removing from it, and AddFile appends to
        /// it while an export is active or paused.
        /// </summary>
        private List<IFile> FilesQueue;
        /// <summary>
        /// Maps each codec to the container extension used for output names. ProcessFile indexes it
        /// directly, so a codec missing here would throw KeyNotFoundException there.
        /// </summary>
        private Dictionary<Codec, string> _codecExtention = new Dictionary<Codec, string>()
        {
            { Player.Codec.CINEFORM, "mov" },
            { Player.Codec.H264, "mp4" },
            { Player.Codec.HEVC, "mp4" }
        };
        /// <summary>
        /// Named mutex shared between processes. The first process owns it from creation and takes
        /// it again in WaitOne, so the one ReleaseMutex in the constructor still leaves it held. A
        /// later process's zero-timeout WaitOne therefore fails.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}");
        /// <summary>
        /// Settings file under the roaming application data folder. Current_Exit creates its folder
        /// if needed.
        /// </summary>
        private string setttingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteTor MAX Exporter", "Settings.json");
        /// <summary>
        /// Keys of invalid form fields. FormValid is true only while this set is empty.
        /// </summary>
        private HashSet<string> errors = new HashSet<string>();

        protected BaseMainVM(KernelBase kernel, IEventAggregator eventAggregator)
        {
            // Dispatcher.Invoke runs AddFiles on the UI thread, where the bound collection and the
            // dialogs it may open must be used. It blocks the raising thread until AddFiles
            // finishes.
            App.FileReceived += (o, s) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AddFiles(new string[] { s });
                });
            };
            
            // These subscriptions let other dialogs toggle DialogVisibility while they are open.
            eventAggregator.GetEvent<DialogOpened>().Subscribe(DialogOpened);
            eventAggregator.GetEvent<DialogClosed>().Subscribe(DialogClosed);
            DialogVisibility = Visibility.Hidden;

            // Settings are saved when the application exits.
            Application.Current.Exit += Current_Exit;
            //single instance check
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // First process: Server is set up before the constructor's extra hold on the mutex
                // is released.
                Server.SetupServer();
                mutex.ReleaseMutex();
            }
            else
            {
                // Later process: it hands its initial file, if any, to Client and then ends.
                if(App.InitialFile != null)
                {
                    Client.SetupClient(App.InitialFile);
                }

                // Environment.Exit ends the process, so the rest of the constructor never runs in
                // a second instance.
                Environment.Exit(0);
            }

            Kernel = kernel;
            EventAggregator = eventAggregator;
            // Files must exist before FilesComplete is set below, because that setter reads
            // Files.Count through RefreshProgressText.
            _files = new ObservableCollection<IFile>();

            Destination = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

            


            // Codec is set before the custom sizes because their setters check ranges against the
            // current codec. The Codec setter also resets Resolution.
            FilesComplete = 0;
            TotalPercentComplete = 0;
            Status = GlobalStatus.Importing;
            IsFailedImportDialogVisibility = Visibility.Hidden;
            Codec = Codec.CINEFORM;
            HorizonLevel = true;
            NorthLock = true;
            HardwareDecode = false;
            // 5760 lies in the CINEFORM range. The width setter derives the height 2880, which is
            // already a multiple of 8.
            CustomResolutionWidth = MAX_RESOLUTION_WIDTH;
            CustomResolutionHeigth = MAX_RESOLUTION_HEIGHT;
            // AddFiles clears this collection, so it must exist before the initial file is added.
            FailingFiles = new ObservableCollection<String>();
            // The startup file is imported only when it is non-empty and contains a backslash.
            if(!String.IsNullOrEmpty(App.InitialFile) && App.InitialFile.Contains("\\"))
            {
                AddFiles(new string[] { App.InitialFile });
            }

            if(System.IO.File.Exists(setttingsPath))
            {
                var save = JsonConvert.DeserializeObject<SaveSettings>(System.IO.File.ReadAllText(setttingsPath));
                // Codec is applied first because its setter overwrites Resolution. The saved
                // Resolution is then assigned after it.
                Codec = save.Codec;
                switch(Codec)
                {
                    case Player.Codec.CINEFORM:
                        Resolution = save.Resolution;

                        // Math.Min caps only the upper bound, and the setters still reject values
                        // below the minimum. Each setter also derives the other dimension, so the
                        // width assignment on the next line decides both. For example, saved 3000
                        // and 4000 give height 2880 and then width 4000 with height 2000.
                        CustomResolutionHeigth = Math.Min(save.CustomResolutionHeigth, MAX_RESOLUTION_HEIGHT);
                        CustomResolutionWidth = Math.Min(save.CustomResolutionWidth, MAX_RESOLUTION_WIDTH);
                        break;
                    case Player.Codec.H264:
                    case Player.Codec.HEVC:
                        Resolution = save.Resolution;
                        // 5.6k is not offered for H264 and HEVC, so a saved res56 becomes res4k.
                        if (Resolution == Resolution.res56) Resolution = Resolution.res4k;

                        CustomResolutionHeigth = Math.Min(save.CustomResolutionHeigth, MAX_RESOLUTION_HEIGHT_HEVC);
                        CustomResolutionWidth = Math.Min(save.CustomResolutionWidth, MAX_RESOLUTION_WIDTH_HEVC);
                        break;
                }
                Destination = save.Destination;
                Prefix = save.Prefix;
                HorizonLevel = save.HorizonLevel;
                NorthLock = save.NorthLock;
                // The saved ambisonic choice is not restored; audio always starts as stereo.
                AmbisonicAudio = false;
                HardwareDecode = save.HardwareDecode;
            }

            _player = null;
        }

        /// <summary>
        /// Snapshots the current settings into the JSON file and unregisters the server.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            var save = new SaveSettings
            {
                AmbisonicAudio = AmbisonicAudio,
                Codec = Codec,
                Prefix = Prefix,
                Resolution = Resolution,
                CustomResolutionHeigth = CustomResolutionHeigth,
                CustomResolutionWidth = CustomResolutionWidth,
                Destination = Destination,
                HardwareDecode = HardwareDecode,
                HorizonLevel = HorizonLevel,
                NorthLock = NorthLock
            };
            // Directory.Create does nothing if the folder already exists, so this only ensures the
            // write below has a target folder.
            new FileInfo(setttingsPath).Directory.Create();

            System.IO.File.WriteAllText(setttingsPath, JsonConvert.SerializeObject(save));
            Server.Unregister();
        }

        private void DialogClosed()
        {
            DialogVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Starts as Hidden from the constructor. The dialog events switch it between Visible and
        /// Collapsed.
        /// </summary>
        private Visibility  _dialogVisibility;

        public Visibility DialogVisibility
        {
            get { return _dialogVisibility;}
            set
            {
                _dialogVisibility = value;
                OnPropertyChanged("DialogVisibility");
            }

        }

        private void DialogOpened()
        {
            DialogVisibility = Visibility.Visible;
        }

        public IEventAggregator EventAggregator { get; set; }

        public event EventHandler OnMediaStarted;
        /// <summary>
        /// Runs when the preview engine reports the media started, and does its work on the
        /// dispatcher. If the preview is still Loading, it pauses on the first frame and raises
        /// OnPreviewLoaded. Otherwise it marks the preview as Playing. The one-shot progress
        /// handler in OpenMedia does the same Loading check, so whichever callback fires first
        /// while Loading does the pause.
        /// </summary>
        private void OnMediaStartedHandler()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (PreviewButtonState == PreviewButtonState.Loading)
                {
                    _player.Pause();
                    PreviewButtonState = PreviewButtonState.Paused;

                    OnPreviewLoaded(this, null);
                }
                else
                {
                    PreviewButtonState = PreviewButtonState.Playing;

                }
            });
        }

        /// <summary>
        /// Returns false, leaving any current preview untouched, when the file cannot be decoded.
        /// An existing player is reused; only a new one gets its mode, start callback and an
        /// open-ended stop time.
        /// </summary>
        public bool OpenMedia(IFile source, IntPtr window)
        {
            if (!source.CanDecode)
                return false;
            if (_player == null)
            {
                _player = new EngineBase();

                _player.Mode = EngineMode.PLAYER;
                _player.OnMediaStarted = OnMediaStartedHandler;
                _player.StopTimeUs = uint.MaxValue;
            }
            // A fresh handler is added on every call. It clears OnMediaProgressed after its first
            // event, so each opened file gets only one progress callback.
            _player.OnMediaProgressed += (ulong timeUs, ulong durationUs) =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // CloseMedia may have released the player before this queued work runs.
                    if (_player == null)
                        return;
                    if (PreviewButtonState == PreviewButtonState.Loading)
                    {
                        _player.Pause();
                        PreviewButtonState = PreviewButtonState.Paused;

                        OnPreviewLoaded(this, null);
                    }
                    _player.OnMediaProgressed = null;
                });
            };
            OnPreviewOpened(this, null);
            // Loading is set before the input and window are assigned, so the first start or
            // progress callback pauses the preview.
            PreviewButtonState = PreviewButtonState.Loading;
            _player.InputFilePath = source.Location;
            _player.OutputView = window;

            // Applies the current decode and stabilization flags to the preview.
            RefreshMediaSettings();

            return true;
        }

        private PreviewButtonState previewButtonState;
        public PreviewButtonState PreviewButtonState 
        { 
            get { return previewButtonState; } 
            set 
            {
                previewButtonState = value;

                OnPropertyChanged("PreviewButtonState");
            } 
        }

        /// <summary>
        /// Does nothing without a preview. It is called from the HardwareDecode, HorizonLevel and
        /// NorthLock setters so a toggle applies to an open preview at once. Hardware decode maps
        /// to feature flag 1.
        /// </summary>
        public void RefreshMediaSettings()
        {
            if (_player == null)
                return;
            _player.FeatureFlags = HardwareDecode ? 1u : 0;
            _player.StabilizationFlags = GenerateStabilizationFlags();
        }

        /// <summary>
        /// Stop followed by Start replays the preview from the beginning. The delete commands call
        /// this after a cancelled confirmation.
        /// </summary>
        public void PlayMedia()
        {
            if (_player != null)
            {
                Console.WriteLine("Media played " + _player.InputFilePath);
                _player.Stop();
                _player.Start();
            }
        }

        public void ResumeMedia()
        {
            if(_player != null)
            {
                Console.WriteLine("Player Resume called");
                _player.Start();
                PreviewButtonState = PreviewButtonState.Playing;
            }
        }

        /// <summary>
        /// Releasing and nulling the player makes the next OpenMedia build a new engine.
        /// </summary>
        public void CloseMedia()
        {
            if (_player != null)
            {
                OnPreviewClosed(this, null);
                Console.WriteLine("Close media called");
                _player.Stop();
                _player.Release();
                _player = null;

            }
        }

        public void PauseMedia()
        {
            if(_player != null)
            {
                Console.WriteLine("Media paused");
                _player.Pause();
                PreviewButtonState = PreviewButtonState.Paused;
            }
        }

        public ObservableCollection<IFile> Files 
        {
            get { return _files; }
            set
            {
                _files = value;
                OnPropertyChanged("Files");
            }
        }

        /// <summary>
        /// Closes the preview if the removed file is selected. If the file is being exported,
        /// FilesComplete is lowered first because ProcessNextFile raises it again; for example, 2
        /// goes to 1 and back to 2, so the removed file is not counted. The queue head is then
        /// dropped and the next file starts. Otherwise the file is only taken out of the queue.
        /// </summary>
        public void FilesRemove(IFile item)
        {
            if(SelectedFile == item)
            {
                CloseMedia();
            }
            Files.Remove(item);
            if (item == FileToProcess)
            {
                FilesComplete--;
                ProcessNextFile();
            }
            else if(FilesQueue != null)
            {
                FilesQueue.Remove(item);
            }
            RefreshProgressText();
        }

        private ObservableCollection<String> _failingFiles;

        public ObservableCollection<String> FailingFiles
        {
            get { return _failingFiles; }
            set { _failingFiles = value; }
        }

        /// <summary>
        /// Shows a modal copy dialog for the streams, then imports whatever paths it reports
        /// through the string overload.
        /// </summary>
        public void AddFiles(IStream[] streams)
        {
            var dcf = new DialogCopyFiles(streams, EventAggregator);
            dcf.ShowDialog();
            if(dcf.ImportedFiles != null && dcf.ImportedFiles.Count > 0)
                AddFiles(dcf.ImportedFiles.ToArray());
        }

        /// <summary>
        /// Probes each path with one engine taken from the kernel, and releases that engine after
        /// the loop. Capability bit 0x1 marks a readable file and 0x2 a decodable one. Unreadable
        /// files are listed in FailingFiles by name. Duplicate locations are skipped silently. An
        /// undecodable file sets _isDecodeSupported, which shows the decoder dialog after the loop.
        /// </summary>
        public void AddFiles(String[] paths)
        {
            FailingFiles.Clear();
            _isDecodeSupported = true;
            var engine = Kernel.Get<EngineBase>();
            paths.ToList().ForEach(s =>
            {
                // The name shown is the last backslash-separated segment of the path.
                string[] names = s.Split('\\');

                engine.InputFilePath = s;

                FileDescriptor info = engine.GetInputDescriptor();

                bool isValid = (info.Capabalities & 0x1) != 0;

                if (!isValid)
                {
                    FailingFiles.Add(names[names.Length-1]);
                    // return inside the ForEach lambda moves on to the next path.
                    return;
                }

                if (Files.Any(file => file.Location == s))
                    return;

                bool canDecode = (info.Capabalities & 0x2) != 0 ;

                if(!canDecode)
                {
                    _isDecodeSupported= false;
                    return;
                }

                // DurationUs is in microseconds. For example, 3,725,000,000 becomes 3725 s, shown
                // as "1h 2m 5s".
                var dt = TimeSpan.FromSeconds(info.DurationUs * .000001);

                String duration = $"{dt.Hours}h {dt.Minutes}m {dt.Seconds}s";
                // OutputPath starts as the source path, so WatchMe can reveal the file before it
                // is exported. Resolution is a fixed label. The frame rate is rounded, so
                // 30000/1001 shows "30 fps", and the size is in MiB to two decimals, so 5,242,880
                // bytes shows "5 Mb".
                var file = new File
                {
                    IsValid = isValid,
                    CanDecode = canDecode,
                    FileName = names[names.Length - 1],
                    Duration = duration,
                    Location = s,
                    OutputPath = s,
                    Resolution = "5.6k",
                    Framerate = (uint)Math.Round((double)info.FramerateNumerator / info.FramerateDenominator) + " fps",
                    Size = Math.Round(info.Size / 1024.0 / 1024.0, 2) + " Mb",
                    Status = FileStatus.Original
                };
                AddFile(file);
            });
            engine.Release();

            if (FailingFiles.Count > 0)
            {
                ShowFailedImportDialog();
            }
            // The decoder dialog returns early, so the first file is not selected.
            if (!_isDecodeSupported)
            {
                ShowDialogDecodeNotSupported();
                return;
            }
            // Selects the first file in the list, not necessarily one just added.
            if (Files.Count > 0)
                SelectedFile = Files[0];
        }

        private IFile selectedFile = null;
        public IFile SelectedFile
        {
            get { return selectedFile; }
            set
            {
                selectedFile = value;
                OnPropertyChanged("SelectedFile");
            }
        }

        /// <summary>
        /// While an export is running or paused (Status not Importing), a new file joins the active
        /// queue as Waiting.
        /// </summary>
        public void AddFile(IFile file)
        {
            Files.Add(file);
            if (Status != GlobalStatus.Importing)
            {
                file.Status = FileStatus.Waiting;
                FilesQueue.Add(file);
            }
            RefreshProgressText();
        }

        /// <summary>
        /// An empty list completes false at once with no dialog. One file asks to remove it, and
        /// several ask to clear the queue. The result comes from the dialog through the
        /// TaskCompletionSource.
        /// </summary>
        public Task<bool> ShouldDeleteFiles(IList<IFile> files)
        {
            var tcs = new TaskCompletionSource<bool>();
            DialogYesNo dialog = null;
            var array = files.ToArray();

            if (array.Length == 0)
            {
                tcs.SetResult(false);
            }
            else if(array.Length == 1)
            {
                dialog = new DialogYesNo(tcs,
                    Localization.LOC_EXPORTER_DIALOG_REMOVE_FILE_TITLE,
                    Localization.LOC_EXPORTER_DIALOG_REMOVE_FILE_DESC,
                    Localization.LOC_EXPORTER_DIALOG_REMOVE_FILE_BUTTON_REMOVE,
                    Localization.LOC_EXPORTER_DIALOG_REMOVE_FILE_BUTTON_CANCEL,
                    167, 364,
                    "YesButton",
                    "CancelButton",
                    EventAggregator);
            }
            else
            { 
                dialog = new DialogYesNo(tcs,
                    Localization.LOC_EXPORTER_DIALOG_CLEAR_QUEUE_TITLE,
                    Localization.LOC_EXPORTER_DIALOG_CLEAR_QUEUE_DESC,
                    Localization.LOC_EXPORTER_DIALOG_CLEAR_QUEUE_BUTTON_CLEAR,
                    Localization.LOC_EXPORTER_DIALOG_CLEAR_QUEUE_BUTTON_CANCEL,
                    167, 364,
                    "YesButton",
                    "CancelButton",
                    EventAggregator);
            }

            dialog?.ShowDialog();
            return tcs.Task;
        }

        /// <summary>
        /// Each get returns a new command. This one resumes the preview, and StopMediaCommand
        /// pauses it rather than stopping it.
        /// </summary>
        public RelayCommand PlayMediaCommand
        {
            get
            {
                return new RelayCommand(o => { ResumeMedia(); });
            }
        }

        public RelayCommand StopMediaCommand
        {
            get
            {
                return new RelayCommand(o => { PauseMedia(); });
            }
        }
        public RelayCommand DeleteAll
        {
            get
            {
                return new RelayCommand(async o =>
                {
                    
                    if(!await ShouldDeleteFiles(Files))
                    {
                        // A cancelled confirmation replays the preview from the start.
                        PlayMedia();
                        return;
                    }
                    Files.Clear();
                    // The export queue empties with the list, and a running export ends as when
                    // its file is removed.
                    FilesQueue?.Clear();
                    // Lowering FilesComplete and then advancing nets zero. With the queue already
                    // empty, ProcessFile ends the run and releases the engine.
                    if (FileToProcess != null)
                    {
                        FilesComplete--;
                        ProcessNextFile();
                    }
                    if(_player != null)
                    {
                        CloseMedia();
                    }
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// The command parameter is the file to remove, confirmed through the single-file dialog.
        /// </summary>
        public RelayCommand DeleteMe
        {
            get
            {
                return new RelayCommand(async o =>
                {
                    var list = new List<IFile>() { o as IFile };
                    if(!await ShouldDeleteFiles(list))
                    {
                        PlayMedia();
                        return;
                    }
                    FilesRemove(o as IFile);
                },
                () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Opens Explorer with the output file selected. It does nothing if that file does not
        /// exist.
        /// </summary>
        public RelayCommand WatchMe
        {
            get
            {
                return new RelayCommand(o =>
                {
                    string location = (o as IFile).OutputPath;
                    if(!System.IO.File.Exists(location))
                    {
                        return;
                    }
                    string op = "/select, \"" + location + "\"";    
                    Process.Start("explorer.exe",  op);
                });
            }
        }
        

        // FILE SETTINGS
        public String Destination
        {
            get { return _destination; }
            set
            {
                _destination = value;
                OnPropertyChanged("Destination");
            }
        }

        public bool FormValid => errors.Count < 1;

        /// <summary>
        /// Null or empty is allowed. Otherwise only word characters, hyphens and dots pass. On a
        /// rejected value the key is added, FormValid is notified and the old prefix is kept before
        /// ArgumentException reaches the caller.
        /// </summary>
        public String Prefix
        {
            get { return _prefix; }
            set {
                if (!String.IsNullOrEmpty(value) && !Regex.IsMatch(value, @"^[\w\-.]+$"))
                {
                    errors.Add("PrefixInvalid");
                    OnPropertyChanged("FormValid");
                    throw new ArgumentException();
                }
                else
                {
                    errors.Remove("PrefixInvalid");
                    _prefix = value;
                    OnPropertyChanged("Prefix");
                    OnPropertyChanged("FormValid");
                }
                
            }
        }

        /// <summary>
        /// Parsed by ConvertTimeCodeToUs when a file is exported.
        /// </summary>
        public String StartTimeTc
        {
            get { return _startTimeTc; }
            set
            {
                _startTimeTc = value;
                OnPropertyChanged("StartTimeTc");
            }
        }

        /// <summary>
        /// End time of the export, in the same format as StartTimeTc.
        /// </summary>
        public String StopTime
        {
            get { return _stopTimeTc; }
            set
            {
                _stopTimeTc = value;
                OnPropertyChanged("StopTime");
            }
        }

        /// <summary>
        /// CINEFORM allows up to 5760x2880 and H264/HEVC up to 3840x1920. Both share the 1000x500
        /// minimum, and every size keeps width at twice the height.
        /// </summary>
        private const uint MAX_RESOLUTION_HEIGHT = 2880;
        private const uint MIN_RESOLUTION_HEIGHT = 500;
        private const uint MAX_RESOLUTION_WIDTH = 5760;
        private const uint MIN_RESOLUTION_WIDTH = 1000;
        private const uint MAX_RESOLUTION_HEIGHT_HEVC = 1920;

        private const uint MAX_RESOLUTION_WIDTH_HEVC = 3840;

        /// <summary>
        /// Bit values combined by GenerateStabilizationFlags.
        /// </summary>
        private const uint GEO_FLAGS_KEYFRAME_ENABLE = 1;
        private const uint GEO_FLAGS_NORTHLOCK_ENABLE = 2;
        private const uint GEO_FLAGS_HORIZON_ENABLE = 4;

        /// <summary>
        /// Choosing custom re-caps the stored height to the codec's maximum through the height
        /// setter, which rederives the width. For example, 2880 under HEVC becomes 1920 by 3840.
        /// Any preset clears the custom-size errors.
        /// </summary>
        public Resolution Resolution
        {
            get { return _resolution; }
            set
            {
                _resolution = value;
                if(_resolution == Resolution.custom)
                {
                    if(Codec == Codec.CINEFORM) CustomResolutionHeigth = Math.Min(_customResolutionHeigth, MAX_RESOLUTION_HEIGHT);
                    else CustomResolutionHeigth = Math.Min(_customResolutionHeigth, MAX_RESOLUTION_HEIGHT_HEVC);
                }
                else
                {
                    errors.Remove("CustomResolutionWidth");
                    errors.Remove("CustomResolutionHeigth");
                }
                OnPropertyChanged("FormValid");
                OnPropertyChanged("Resolution");
            }
        }

        private String _progressText;
        public String ProgressText
        {
            get { return _progressText; }
            set
            {
                _progressText = value;
                OnPropertyChanged("ProgressText");
            }
        }

        /// <summary>
        /// Rejects widths outside the current codec's range and throws. An accepted width sets the
        /// height by integer halving, so 4001 gives 2000. Under CINEFORM the height is then rounded
        /// up. For example, 3000 gives height 1500, which becomes 1504, and width 3008.
        /// </summary>
        public uint CustomResolutionWidth
        {
            get { return _customResolutionWidth; }
            set
            {
                if(!value.ToString().All(char.IsNumber))
                {
                    errors.Add("CustomResolutionWidth");
                    OnPropertyChanged("FormValid");
                    throw new ArgumentException();
                }

                if (Codec == Codec.CINEFORM && (MAX_RESOLUTION_WIDTH < value || MIN_RESOLUTION_WIDTH > value) 
                    ||Codec != Codec.CINEFORM && (MAX_RESOLUTION_WIDTH_HEVC < value || MIN_RESOLUTION_WIDTH > value) || value < 1)
                {
                    errors.Add("CustomResolutionWidth");
                    OnPropertyChanged("FormValid");
                    throw new ArgumentException();
                }

                errors.Remove("CustomResolutionWidth");
                errors.Remove("CustomResolutionHeigth");
                OnPropertyChanged("FormValid");
                _customResolutionWidth = value;
                // The backing fields are written directly so the two setters do not call each
                // other. Both properties are notified below.
                _customResolutionHeigth = value / 2;
                if (Codec == Codec.CINEFORM)
                    HackPatchCineFormResolution();
                OnPropertyChanged("CustomResolutionWidth");
                OnPropertyChanged("CustomResolutionHeigth");
            }
        }

        /// <summary>
        /// The height setter mirrors the width setter. It validates against the codec's height
        /// range and sets the width to twice the height. Under CINEFORM, 1001 becomes 1008 by 2016.
        /// </summary>
        public uint CustomResolutionHeigth
        {
            get { return _customResolutionHeigth; }
            set
            {
                if(!value.ToString().All(char.IsNumber))
                {
                    errors.Add("CustomResolutionHeigth");
                    OnPropertyChanged("FormValid");
                    throw new ArgumentException();
                }

                if (Codec == Codec.CINEFORM && (MAX_RESOLUTION_HEIGHT < value || MIN_RESOLUTION_HEIGHT > value)
                    || Codec != Codec.CINEFORM && (MAX_RESOLUTION_HEIGHT_HEVC < value || MIN_RESOLUTION_HEIGHT > value || value < 1))
                {
                    errors.Add("CustomResolutionHeigth");
                    OnPropertyChanged("FormValid");
                    throw new ArgumentException();
                }

                errors.Remove("CustomResolutionWidth");
                errors.Remove("CustomResolutionHeigth");
                OnPropertyChanged("FormValid");
                _customResolutionHeigth = value;
                _customResolutionWidth = value * 2;
                if (Codec == Codec.CINEFORM)
                    HackPatchCineFormResolution();
                OnPropertyChanged("CustomResolutionHeigth");
                OnPropertyChanged("CustomResolutionWidth");
            }
        }

        /// <summary>
        /// The width is rederived only when the height changed. Example: 1500 has remainder 4, so
        /// it becomes 1504 and the width becomes 3008. Heights at the 2880 maximum are already
        /// multiples of 8, so rounding never exceeds it.
        /// </summary>
        void HackPatchCineFormResolution()
        {
            // Height is rounded up to a multiple of 8
            var remainder = _customResolutionHeigth % 8;
            if (remainder != 0)
            {
                _customResolutionHeigth += 8 - remainder;
                _customResolutionWidth = _customResolutionHeigth * 2;
            }            
        }
        public bool HorizonLevel
        {
            get { return _horizonLevel; }
            set
            {
                _horizonLevel = value;
                OnPropertyChanged("HorizonLevel");
                RefreshMediaSettings();
            }
        }

        public bool NorthLock
        {
            get { return _northLock; }
            set
            {
                _northLock = value;
                OnPropertyChanged("NorthLock");
                RefreshMediaSettings();
            }
        }

        /// <summary>
        /// Chooses ambisonic or stereo output audio in ProcessFile.
        /// </summary>
        public bool AmbisonicAudio
        {
            get { return _ambisonicAudio; }
            set
            {
                _ambisonicAudio = value;
                OnPropertyChanged("AmbisonicAudio");
            }
        }

        /// <summary>
        /// Every change resets Resolution to that codec's preset, res56 for CINEFORM and res4k
        /// otherwise, so a custom selection is dropped. Is56Available follows the codec.
        /// </summary>
        public Codec Codec
        {
            get { return _codec; }
            set
            {
                _codec = value;
                if (_codec == Codec.CINEFORM)
                {
                    Resolution = converter_360.Utils.Resolution.res56;
                    Is56Available = true;
                }
                else
                {
                    Resolution = converter_360.Utils.Resolution.res4k;
                    Is56Available = false;
                }
                OnPropertyChanged("Codec");
                OnPropertyChanged("IsAmbisonicAudioEnabled");
            }
        }

        private bool _is56Available;

        public bool Is56Available
        {
            get { return _is56Available; }
            set { _is56Available = value; OnPropertyChanged("Is56Available"); }
        }

        private bool _hardwareDecode;

        /// <summary>
        /// Turns on feature flag 1 for both the preview and the export engines.
        /// </summary>
        public bool HardwareDecode
        {
            get { return _hardwareDecode; }
            set {
                _hardwareDecode = value;
                OnPropertyChanged("HardwareDecode");
                RefreshMediaSettings();
            }
        }


        /// <summary>
        /// Injected by Ninject and also assigned in the constructor. It resolves EngineBase
        /// instances for probing and exporting.
        /// </summary>
        [Inject]
        public IKernel Kernel { get; set; }

        private int _filesComplete;
        /// <summary>
        /// Counts files the queue has moved past, whether they finished, failed or were skipped.
        /// The setter refreshes the "done of total" text.
        /// </summary>
        public int FilesComplete
        {
            get { return _filesComplete; }
            set
            {
                _filesComplete = value;
                RefreshProgressText();
                OnPropertyChanged("FilesComplete");
            }
        }

        private double _totalPercentComplete;
        public double TotalPercentComplete
        {
            get { return _totalPercentComplete; }
            set
            {
                _totalPercentComplete = value;
                OnPropertyChanged("TotalPercentComplete");
            }
        }


        /// <summary>
        /// Expects an export engine. _engineBase is null before the first StartProcessing and after
        /// a run ends.
        /// </summary>
        public void ClearFiles()
        {
            Files.Clear();
            _engineBase.Stop();
        }

        private IFile _fileToProcess;
        /// <summary>
        /// Null between files and when no export is active.
        /// </summary>
        public IFile FileToProcess
        {
            get { return _fileToProcess; }
            set
            {
                _fileToProcess = value;
                OnPropertyChanged("FileToProcess");
            }
        }

        /// <summary>
        /// Parts are read as minutes, seconds and milliseconds in that order. For example,
        /// "2:30:500" gives 120,000,000 + 30,000,000 + 500,000 = 150,500,000 µs. "1:05" gives
        /// 65,000,000 µs.
        /// </summary>
        private uint ConvertTimeCodeToUs(String timecode, uint defaultUs)
        {
            uint result = defaultUs;
            uint index = 0;
            uint[] scalars = new uint[] { 60000000, 1000000, 1000 };
            if(timecode != null)
            {
                var times = timecode.Split(':');
                // Null, more than three parts, or any empty or non-numeric part falls back to
                // defaultUs.
                if (times.Length <= scalars.Length)
                {
                    result = 0;
                    foreach (var time in times)
                    {
                        if(time.Length == 0 || !uint.TryParse(time, out uint value))
                        {
                            result = defaultUs;
                            break;
                        }
                        result += value * scalars[index++];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the preview so only the exporter runs. A paused engine is simply resumed, keeping
        /// the queue and counters. Otherwise the overwrite choice is reset, so it is asked at most
        /// once per run. The queue becomes a copy of Files, and files already Finished keep their
        /// status so ProcessFile skips them.
        /// </summary>
        public virtual void StartProcessing()
        {
            CloseMedia();

            Status = GlobalStatus.Exporting;
            if(_engineBase != null && _engineBase.GetState() == EngineState.PAUSED)
            {
                _engineBase.Start();
                return;
            }
            FileOverwritePolicy = OverwritePolicy.NotSet;
            FilesComplete = 0;
            TotalPercentComplete = 0;
            FilesQueue = new List<IFile>(Files);

            foreach(var file in FilesQueue)
            {
                if(file.Status != FileStatus.Finished)
                    file.Status = FileStatus.Waiting;
            }

            // The callbacks are declared before the engine handlers so those handlers capture
            // these variables, which are assigned further down.
            Action onFinished = null;
            Action<ulong, ulong> onProgress = null;
            Action<uint> onError = null;

            // A stopped run's engine is released before the new run's engine replaces it.
            _engineBase?.Release();
            _engineBase = Kernel.Get<EngineBase>();

            _engineBase.Mode = EngineMode.EXPORTER;

            // Engine events may arrive off the UI thread. They are queued to the dispatcher, where
            // the callbacks change bound properties.
            _engineBase.OnMediaProgressed += (currentTimeUs, durationUs) =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Application.Current.Dispatcher.Invoke(onProgress, currentTimeUs, durationUs);
                });
            };
            
            _engineBase.OnMediaFinished += () =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Application.Current.Dispatcher.Invoke(onFinished);
                });
            };

            _engineBase.OnErrorOccurred += (code) =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Application.Current.Dispatcher.Invoke(onError, code);
                });
            };

            onFinished = () =>
            {
                if (FileToProcess != null)
                {
                    FileToProcess.Status = FileStatus.Finished;
                }
                ProcessNextFile();
            };

            onProgress =  (us, durationUs) =>
            {
                if (FileToProcess != null)
                {
                    double progress = (double)us / durationUs;
                    FileToProcess.Progress = (uint)(progress * 100);
                    // Overall progress counts whole files done plus the current fraction, over
                    // Files.Count. For example, 1 done and 0.5 of the next out of 4 gives 37.5,
                    // stored as 37.
                    TotalPercentComplete = (uint)((FilesComplete + progress) / Files.Count * 100);
                }
            };

            // The error code is not used. The file is marked Failed and the queue moves on.
            onError = (code) =>
            {
                FileToProcess.Status = FileStatus.Failed;
                ProcessNextFile();
            };
            // Cleared so the end-of-run decoder dialog reflects only this run.
            _isDecodeSupported = true;
            ProcessFile();
        }

        public OverwritePolicy FileOverwritePolicy { get; set; }

        /// <summary>
        /// NotSet means ask on the first existing output. Overwrite reuses the path, and Duplicate
        /// appends a timestamp.
        /// </summary>
        public enum OverwritePolicy
        {
            NotSet,
            Overwrite,
            Duplicate
        }

        /// <summary>
        /// Result blocks the UI thread, so this relies on the modal dialog setting the result
        /// before ShowDialog returns. On accept, a decoder page opens in the default browser. The
        /// choice is returned.
        /// </summary>
        public bool ShowDialogDecodeNotSupported()
        {
            var tcs = new TaskCompletionSource<bool>();
            var dialog = new DialogYesNo(tcs,
                Localization.LOC_EXPORTER_DIALOG_INSTALL_DECODER_TITLE,
                Localization.LOC_EXPORTER_DIALOG_INSTALL_DECODER_DESC,
                Localization.LOC_EXPORTER_DIALOG_INSTALL_DECODER_BUTTON_ACCEPT,
                Localization.LOC_EXPORTER_DIALOG_INSTALL_DECODER_BUTTON_CANCEL,
                167, 400,
                "YesButton",
                "CancelButton",
                EventAggregator);     
        
            dialog.ShowDialog();
            
            if (tcs.Task.Result)
            {
                Process.Start("https://www.microsoft.com/en-us/p/hevc-video-extensions-from-device-manufacturer/9n4wgh0z6vhq");
            }
            return tcs.Task.Result;
        }

        private void ProcessFile()
        {
            // The engine is stopped before being reconfigured for the next file.
            _engineBase.Stop();
            // Empty queue: the run ends, status returns to Importing and the engine is released.
            // The decoder dialog shows if any queued file could not be decoded.
            if (FilesQueue.Count < 1)
            {
                Status = GlobalStatus.Importing;
                _engineBase.Release();
                _engineBase = null;
                if (!_isDecodeSupported)
                {
                    ShowDialogDecodeNotSupported();
                }
                return;
            }

            // Finished files are skipped but still counted by ProcessNextFile.
            if (FilesQueue[0].Status == FileStatus.Finished)
            {
                ProcessNextFile();
                return;
            }

            FileToProcess = FilesQueue[0];
            FileToProcess.Status = FileStatus.Processing;

            // Prefix plus the source name without its last extension. "clip.v2.360" with prefix
            // "A_" gives "A_clip.v2". A name without a dot leaves only the prefix.
            String filename = Prefix + String.Join(".", FileToProcess.FileName.Split('.').Take(FileToProcess.FileName.Split('.').Length - 1));
            String outputPath = System.IO.Path.Combine(Destination, filename + "." + _codecExtention[Codec]);
            // Asked only once per run, when an output already exists. Yes selects Duplicate and
            // the other button selects Overwrite, and the choice holds until the next
            // StartProcessing.
            if(System.IO.File.Exists(outputPath) && FileOverwritePolicy == OverwritePolicy.NotSet) 
            {
                var tcs = new TaskCompletionSource<bool>();
                var dialog = new DialogYesNo(tcs,
                    Localization.LOC_EXPORTER_BUTTON_ALREADY_EXPOERTED,
                    Localization.LOC_EXPORTER_BUTTON_ALREADY_EXPOERTED_DESC,
                    Localization.LOC_EXPORTER_BUTTON_ALREADY_EXPOERTED_DUP,
                    Localization.LOC_EXPORTER_BUTTON_ALREADY_EXPOERTED_OVER,
                    222, 364,
                    "YesButton",
                    "OverWriteButton",
                    EventAggregator);

                dialog.ShowDialog();

                if (tcs.Task.Result)
                {
                    FileOverwritePolicy = OverwritePolicy.Duplicate;
                }
                else
                {
                    FileOverwritePolicy = OverwritePolicy.Overwrite;
                }

            }

            if (FileOverwritePolicy == OverwritePolicy.Duplicate)
            {
                // Once Duplicate is chosen, every later file gets a timestamp of the current local
                // time, even if its plain name is free.
                string dateString = DateTime.Now.ToString("yyMMddHms");
                outputPath = System.IO.Path.Combine(Destination, filename + "-" + dateString + "." + _codecExtention[Codec]);

            }

            // Stored so WatchMe reveals the exported file.
            FileToProcess.OutputPath = outputPath;

            _engineBase.InputFilePath = FileToProcess.Location;

            _engineBase.OutputFilePath = outputPath;
            _engineBase.OutputCodec = Codec;           
            // Unparsable or missing times fall back to the whole file, from 0 to the maximum uint.
            _engineBase.StartTimeUs = ConvertTimeCodeToUs(StartTimeTc, 0);
            _engineBase.StopTimeUs = ConvertTimeCodeToUs(StopTime, uint.MaxValue);
            _engineBase.FeatureFlags = HardwareDecode ? 1u : 0;
            _engineBase.StabilizationFlags = GenerateStabilizationFlags();
            _engineBase.OutputAudio = AmbisonicAudio ? Player.Audio.AMBISONIC : Player.Audio.STEREO;

            switch(_resolution)
            {
                case converter_360.Utils.Resolution.res56:
                    _engineBase.OutputWidth = MAX_RESOLUTION_WIDTH;
                    _engineBase.OutputHeight = MAX_RESOLUTION_HEIGHT;
                    break;
                case converter_360.Utils.Resolution.res4k:
                    _engineBase.OutputWidth = MAX_RESOLUTION_WIDTH_HEVC;
                    _engineBase.OutputHeight = MAX_RESOLUTION_HEIGHT_HEVC;
                    break;
                case converter_360.Utils.Resolution.custom:
                    _engineBase.OutputWidth = CustomResolutionWidth;
                    _engineBase.OutputHeight = CustomResolutionHeigth;
                    break;
            }

            // Checked after configuration. The file is marked Failed, remembered for the
            // end-of-run dialog, and the queue moves on.
            if(!FileToProcess.CanDecode)
            {
                _isDecodeSupported = false;
                FileToProcess.Status = FileStatus.Failed;
                ProcessNextFile();
                return;
            }

            if(!_engineBase.CanEncode())
            {
                FileToProcess.Status = FileStatus.Failed;
                ProcessNextFile();
                return;
            }

            // When paused or stopped, the file is prepared but the engine is not started.
            if (Status == GlobalStatus.Exporting)
            {
                _engineBase.Start();
            }


        }

        /// <summary>
        /// Shared by AddFiles, for the current import, and by the export run, for its end-of-run
        /// dialog.
        /// </summary>
        private bool _isDecodeSupported;

        /// <summary>
        /// Counts the head as done, drops it by building a new list and recurses into ProcessFile.
        /// A run of skipped or failed files chains through several calls.
        /// </summary>
        private void ProcessNextFile()
        {
            FileToProcess = null;
            FilesComplete++;
            FilesQueue = FilesQueue.Skip(1).ToList();
            ProcessFile();
        }

        /// <summary>
        /// Expects an export engine. StartProcessing later resumes it if the engine reports PAUSED.
        /// </summary>
        public virtual void PauseProcessing()
        {
            Status = GlobalStatus.ExportingPaused;
            _engineBase.Pause();
        }

        /// <summary>
        /// The engine is stopped but not released. The next StartProcessing releases it and builds
        /// a fresh run.
        /// </summary>
        public virtual void StopProcessing()
        {
            Status = GlobalStatus.Importing;
            _engineBase.Stop();
        }

        private GlobalStatus _status;
        public GlobalStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Keyframe is always set. Both options on gives 1 | 4 | 2 = 7, and both off gives 1.
        /// </summary>
        private uint GenerateStabilizationFlags()
        {
            uint result = GEO_FLAGS_KEYFRAME_ENABLE;
            if (HorizonLevel) result |= GEO_FLAGS_HORIZON_ENABLE;
            if (NorthLock) result |= GEO_FLAGS_NORTHLOCK_ENABLE;
            return result;
        }

        /// <summary>
        /// Formats the localized status with files done and the total in Files.
        /// </summary>
        private void RefreshProgressText()
        {
            ProgressText = String.Format(Localization.LOC_EXPORTER_GLOBAL_STATUS, FilesComplete, Files.Count);
        }

        
        /// <summary>
        /// Shows the panel that lists FailingFiles. HideFailedImportDialog hides it again.
        /// </summary>
        public void ShowFailedImportDialog()
        {
            IsFailedImportDialogVisibility = Visibility.Visible;
        }

        public void HideFailedImportDialog()
        {
            IsFailedImportDialogVisibility = Visibility.Hidden;
        }

        private Visibility _isFailedImportDialogVisibility;

        public Visibility IsFailedImportDialogVisibility
        {
            get { return _isFailedImportDialogVisibility; }
            set {
                _isFailedImportDialogVisibility = value;
                OnPropertyChanged("IsFailedImportDialogVisibility");
            }
        }
    }
}
