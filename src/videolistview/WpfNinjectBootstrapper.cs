/*
 * Configures a Prism application on a Ninject kernel: one shared event aggregator, the main view
 * model as a singleton built with that aggregator and the kernel, a file abstraction, and the real
 * or mock engine chosen by IsTest. The shell is resolved as MainWindow, set as the application's
 * main window, given the current UI culture and shown.
 */
using System.Windows;
using converter_360;
using converter_360.Utils;
using Ninject;
using Player;
using Prism.Ninject;
using Prism.Events;

namespace videolistview
{
    public class WpfNinjectBootstrapper : NinjectBootstrapper
    {
        protected override void ConfigureKernel()
        {
            base.ConfigureKernel();
            Kernel.Bind<IEventAggregator>().To<EventAggregator>().InSingletonScope();
            // Resolved once here so the view model receives the same singleton instance as every
            // other consumer of IEventAggregator.
            var eventAggregator = Kernel.Get<IEventAggregator>();
            
            Kernel.Bind<BaseMainVM>().To<MainVM2>()
                .InSingletonScope()
                .WithConstructorArgument("eventAggregator", eventAggregator)
                .WithConstructorArgument("kernel", Kernel);

            Kernel.Bind<IFile>().To<converter_360.Utils.File>();

            if (!IsTest)
            {
                Kernel.Bind<EngineBase>().To<EngineBase>();
            }
            else
            {
                Kernel.Bind<EngineBase>().To<EngineMock>();
            }
        }

        protected override DependencyObject CreateShell()
        {
            return Kernel.Get<MainWindow>();
        }

        public WpfNinjectBootstrapper(bool isTest)
        {
            IsTest = isTest;
        }

        public bool IsTest { get; set; }

        protected override void InitializeShell()
        {
            base.InitializeShell();

            Application.Current.MainWindow = (Window) Shell;
            (Application.Current as App).SetCulture(System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
 
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Show();
            }
        }

    }

}
