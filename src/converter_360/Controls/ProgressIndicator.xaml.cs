using System.Windows;
using System.Windows.Controls;

namespace converter_360.Controls
{
    /// <summary>
    /// A progress bar whose fill covers Percent (0 to 100) of its width.
    /// </summary>
    public partial class ProgressIndicator : UserControl
    {
        public static readonly DependencyProperty PercentProperty = DependencyProperty.Register("Percent", typeof(double),
            typeof(ProgressIndicator), new PropertyMetadata(0.0));

        public double Percent
        {
            get { return (double)GetValue(PercentProperty); }
            set { SetValue(PercentProperty, value); }
        }

        public ProgressIndicator()
        {
            InitializeComponent();
        }
    }
}
