/*
 * Mutable settings holder with only public fields and no logic, grouping an input path, a
 * start/stop range, two flag words and output options.
 */
namespace Player
{
    using System;

    public class EngineSettings
    {
        public string InputFilePath;
        public uint StartTimeUs;
        public uint StopTimeUs;
        public uint FeatureFlags;
        public uint StabilizationFlags;
        /// <summary>
        /// Raw native pointer or handle value; this class neither allocates nor releases it.
        /// </summary>
        public IntPtr OutputView;
        public string OutputFilePath;
        public Codec OutputCodec;
        public Audio OutputAudio;
        public uint OutputWidth;
        public uint OutputHeight;
    }
}
