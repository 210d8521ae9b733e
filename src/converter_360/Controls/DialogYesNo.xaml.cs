using System.Threading.Tasks;
using System.Windows;
using converter_360.Utils;
using Prism.Events;

namespace converter_360.Controls
{
    /// <summary>
    /// A modal question with two answers: the first button answers true, the second and any other
    /// way of closing answer false. The answer is set before the window closes, so a caller may
    /// read it right after ShowDialog.
    /// </summary>
    public partial class DialogYesNo : Window
    {
        private readonly TaskCompletionSource<bool> _answer;

        public DialogYesNo(TaskCompletionSource<bool> tcs, string title, string description, string yesText, string noText,
            double width, double height, string yesStyle = null, string noStyle = null, IEventAggregator eventAggregator = null)
        {
            InitializeComponent();
            _answer = tcs;
            Title = title;
            TitleText.Text = title;
            DescriptionText.Text = description;
            FirstButton.Content = yesText;
            SecondButton.Content = noText;
            Width = width;
            Height = height;
            if (yesStyle != null) FirstButton.Style = (Style)FindResource(yesStyle);
            if (noStyle != null) SecondButton.Style = (Style)FindResource(noStyle);

            Loaded += (sender, e) => eventAggregator?.GetEvent<DialogOpened>().Publish();
            Closing += (sender, e) => _answer.TrySetResult(false);
            Closed += (sender, e) => eventAggregator?.GetEvent<DialogClosed>().Publish();
        }

        private void FirstButton_OnClick(object sender, RoutedEventArgs e)
        {
            _answer.TrySetResult(true);
            Close();
        }

        private void SecondButton_OnClick(object sender, RoutedEventArgs e)
        {
            _answer.TrySetResult(false);
            Close();
        }
    }
}
