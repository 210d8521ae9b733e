/*
 * A user control whose preview state lives in a dependency property and whose mouse handlers pass
 * clicks on to the view model set as its DataContext. Start and Stop do nothing here.
 */
using converter_360;
using converter_360.Utils;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace converter_360
{
    /// <summary>
    /// Logique d'interaction pour PreviwerControl.xaml
    /// </summary>
    public partial class PreviwerControl : UserControl, IStateChangable
    {
        /// <summary>
        /// State is a dependency property, so XAML bindings and styles can read and set it; Loading
        /// holds until a value is set.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(PreviewButtonState),
            typeof(PreviwerControl),
            new PropertyMetadata(PreviewButtonState.Loading));

        public event EventHandler<PreviewButtonState> StateChanged;
        Task _runner;
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public PreviewButtonState State
        {
            get { return (PreviewButtonState)GetValue(StateProperty); }
            set
            {
                SetValue(StateProperty, value);
            }
        }

        public PreviwerControl()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Closes the media through the view model; DataContext must be a BaseMainVM when a click
        /// arrives.
        /// </summary>
        private void PlayHit(object sender, MouseButtonEventArgs e)
        {
            (DataContext as BaseMainVM).CloseMedia();
        }
     
        /// <summary>
        /// Starts playback through that same view model.
        /// </summary>
        private void PlayStop(object sender, MouseButtonEventArgs e)
        {
            (DataContext as BaseMainVM).PlayMedia();

        }
    }
}
