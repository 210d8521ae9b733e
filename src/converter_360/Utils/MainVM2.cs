using Ninject;
using Prism.Events;

namespace converter_360.Utils
{
    /// <summary>
    /// The main view model that the bootstrapper binds; the parameter names are the ones its
    /// bindings pass.
    /// </summary>
    public class MainVM2 : BaseMainVM
    {
        public MainVM2(KernelBase kernel, IEventAggregator eventAggregator) : base(kernel, eventAggregator)
        {
        }
    }
}
