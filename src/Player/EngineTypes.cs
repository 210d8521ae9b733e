namespace Player
{
    // These cross to the native engine as 32-bit integers.

    public enum EngineState
    {
        STOPPED,
        STARTED,
        PAUSED
    }

    public enum EngineMode
    {
        PLAYER,
        EXPORTER
    }

    public enum Codec
    {
        CINEFORM,
        H264,
        HEVC
    }

    public enum Audio
    {
        STEREO,
        AMBISONIC
    }
}
