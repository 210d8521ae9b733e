namespace Player
{
    /// <summary>
    /// A plain copy of the native file descriptor's values, filled by EngineBase.GetInputDescriptor.
    /// </summary>
    public class FileDescriptor
    {
        public ulong Size;
        public uint FramerateNumerator;
        public uint FramerateDenominator;
        public ulong DurationUs;
        /// <summary>
        /// Bit 0x1: the file can be imported; bit 0x2: it can be decoded.
        /// </summary>
        public uint Capabalities;
    }
}
