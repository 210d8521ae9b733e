/*
 * Code-behind for a resource dictionary whose window template buttons close, maximize/restore or
 * minimize the window that template is applied to. Each handler finds that window through the
 * clicked element's TemplatedParent.
 */
using System.Windows.Controls;
using System.Windows;

namespace WpfApp7
{
    public partial class WindowStyle : System.Windows.ResourceDictionary
    {
        public WindowStyle()
        {
            InitializeComponent();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            // Assumes the sender was created by a Window's template; any other templated parent
            // makes this cast throw.
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            win.Close();
        }

        private void MaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            // Toggles the window size: Normal becomes Maximized, and Maximized or Minimized both
            // go back to Normal.
            if (win.WindowState == System.Windows.WindowState.Normal)
            {
                win.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                win.WindowState = System.Windows.WindowState.Normal;
            }
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            win.WindowState = System.Windows.WindowState.Minimized;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Hello!");
        }
    }



}
