using Prism.Events;

namespace converter_360.Utils
{
    /// <summary>
    /// Published by a dialog when it opens.
    /// </summary>
    public class DialogOpened : PubSubEvent
    {
    }

    /// <summary>
    /// Published by a dialog when it closes.
    /// </summary>
    public class DialogClosed : PubSubEvent
    {
    }
}
