/*
 * Holds one imported clip's details, mostly as display strings. Only Status and Progress notify
 * bound views when they change, and each of them raises its change on every set, even when the new
 * value equals the old one.
 */
namespace converter_360.Utils
{
    /// <summary>
    /// These are the members a clip exposes. File implements all of them, but only Status and
    /// Progress with change notification.
    /// </summary>
    public interface IFile
    {
        string Location { get; set; }
        string FileName { get; set; }
        bool CanDecode { get; set; }
        bool IsValid { get; set; }
        string Duration { get; set; }
        string Resolution { get; set; }
        string Framerate { get; set; }
        string Size { get; set; }
        FileStatus Status { get; set; }
        uint Progress { get; set; }
        string OutputPath { get; set; }
    }

    /// <summary>
    /// An imported clip. Status and Progress change during an export, so they raise property
    /// changes.
    /// </summary>
    public class File : BaseVM, IFile
    {
        private FileStatus _status;
        private uint _progress;

        /// <summary>
        /// These are plain auto-properties, so changing one after a view has bound to it does not
        /// refresh that view.
        /// </summary>
        public string Location { get; set; }
        public string FileName { get; set; }
        public bool CanDecode { get; set; }
        public bool IsValid { get; set; }
        public string Duration { get; set; }
        public string Resolution { get; set; }
        public string Framerate { get; set; }
        public string Size { get; set; }
        public string OutputPath { get; set; }

        public FileStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public uint Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }
    }
}
