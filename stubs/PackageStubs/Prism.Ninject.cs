// Stand-in for Prism's Ninject bootstrapper (package Prism.Ninject), which NuGet does not serve
// here: Run builds a Ninject kernel, lets the subclass configure it, then creates and initializes
// the shell.
using System.Windows;
using Ninject;

namespace Prism.Ninject
{
    public abstract class NinjectBootstrapper
    {
        public IKernel Kernel { get; protected set; }

        protected DependencyObject Shell { get; set; }

        /// <summary>
        /// The subclass binds every service itself, so no default configuration is added whatever
        /// runWithDefaultConfiguration says.
        /// </summary>
        public void Run(bool runWithDefaultConfiguration)
        {
            Kernel = new StandardKernel();
            ConfigureKernel();
            Shell = CreateShell();
            if (Shell != null)
            {
                InitializeShell();
            }
        }

        protected virtual void ConfigureKernel()
        {
        }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell()
        {
        }
    }
}
