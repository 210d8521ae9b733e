using converter_360;
using converter_360.Utils;
using log4net;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace converter_360
{
    /// <summary>
    /// Application class integrating everything
    /// </summary>
    public partial class App : Application
    {
        static bool isTest;
        static System.Threading.Mutex _m;
        public static EventHandler<string> FileReceived;
        private static log4net.ILog log = LogManager.GetLogger(typeof(App));


        public static string Locale {get;set;}

        public void SetCulture(string culture)
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            var current = this.MainWindow;
            var newWindow = new MainWindow(current.DataContext as BaseMainVM, null);
            newWindow.Show();
            newWindow.Top = current.Top;
            newWindow.Left = current.Left;
            newWindow.Height = current.Height;
            newWindow.Width = current.Width;
            newWindow.WindowState = current.WindowState;
            this.MainWindow = newWindow;
            current.Close();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

#if DEBUG
            AppCenter.LogLevel = LogLevel.Debug;
#endif
            AppCenter.Start("<APPCENTER_APP_SECRET>",
                    typeof(Analytics), typeof(Crashes));

            AppCenter.Start("<APPCENTER_APP_SECRET>",
                typeof(Analytics), typeof(Crashes));
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The bootstrapper opens the main window in the current UI culture.
            if (!string.IsNullOrEmpty(Locale))
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(Locale);
            var bootstrap = new videolistview.WpfNinjectBootstrapper(isTest);

            bootstrap.Run(true);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            FileAssociations.EnsureAssociationsSet();
            // Whatever the launch dir, it must be changed to the executable's dir so relative path can be used
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            string path = new Uri(codeBase).LocalPath;
            var directory = Path.GetDirectoryName(path);
            Directory.SetCurrentDirectory(directory);

            if (args != null && args.Length != 0)
            { 
                if (!string.IsNullOrEmpty(args?[0]))
                    InitialFile = args[0];
            }
                
            if (args.Contains("test"))
                isTest = true;

            if (args.Any(s => s.StartsWith("locale=")))
                Locale = args.FirstOrDefault(s => s.StartsWith("locale=")).Split('=')[1];
            
            var app = new App();
            app.Run();
        }

        public static string InitialFile {get;set;}

    }
}
