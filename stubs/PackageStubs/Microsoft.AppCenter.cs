// Stand-in for the analytics and crash-report service Microsoft.AppCenter (with its Analytics and
// Crashes packages), which NuGet does not serve here. It sends nothing.
using System;

namespace Microsoft.AppCenter
{
    public enum LogLevel
    {
        Debug
    }

    public static class AppCenter
    {
        public static LogLevel LogLevel { get; set; }

        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
