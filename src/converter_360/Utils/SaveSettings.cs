using Player;

namespace converter_360.Utils
{
    /// <summary>
    /// The export settings that are saved as JSON on exit and restored at start.
    /// </summary>
    public class SaveSettings
    {
        public bool AmbisonicAudio { get; set; }
        public Codec Codec { get; set; }
        public string Prefix { get; set; }
        public Resolution Resolution { get; set; }
        public uint CustomResolutionHeigth { get; set; }
        public uint CustomResolutionWidth { get; set; }
        public string Destination { get; set; }
        public bool HardwareDecode { get; set; }
        public bool HorizonLevel { get; set; }
        public bool NorthLock { get; set; }
    }
}
