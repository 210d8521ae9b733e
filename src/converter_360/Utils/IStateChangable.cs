using System;

namespace converter_360.Utils
{
    /// <summary>
    /// A control that shows the preview's state.
    /// </summary>
    public interface IStateChangable
    {
        event EventHandler<PreviewButtonState> StateChanged;
        PreviewButtonState State { get; set; }
        void Start();
        void Stop();
    }
}
