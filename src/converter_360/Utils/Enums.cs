/*
 * Values the converter shows: each file's step in an export, the app's overall activity, the
 * output resolution choice and the preview button's state.
 */
namespace converter_360.Utils
{
    public enum FileStatus
    {
        Original,
        Waiting,
        Processing,
        Finished,
        Failed
    }

    public enum GlobalStatus
    {
        Idle,
        Importing,
        Exporting,
        ExportingPaused
    }

    public enum Resolution
    {
        res56,
        res4k,
        custom
    }

    public enum PreviewButtonState
    {
        Loading,
        Paused,
        Playing
    }
}
