using System.Diagnostics;
using Microsoft.Win32;

namespace converter_360.Utils
{
    /// <summary>
    /// Registers, for the current user, the .360 extension to open with this executable, the file
    /// as its first argument.
    /// </summary>
    public static class FileAssociations
    {
        private const string Extension = ".360";
        private const string ProgId = "converter_360.File360";

        public static void EnsureAssociationsSet()
        {
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            SetIfNotSet(@"Software\Classes\" + Extension, ProgId);
            SetIfNotSet(@"Software\Classes\" + ProgId + @"\shell\open\command", "\"" + executable + "\" \"%1\"");
        }

        private static void SetIfNotSet(string keyPath, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                if (key.GetValue(null) as string != value)
                {
                    key.SetValue(null, value);
                }
            }
        }
    }
}
