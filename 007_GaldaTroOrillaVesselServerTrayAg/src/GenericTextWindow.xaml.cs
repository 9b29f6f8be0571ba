/*
 * Shows text produced by a caller-supplied function in a window that is hidden rather than closed,
 * so one instance can be shown again. Refresh rebuilds the title with the current time and
 * replaces the text. It runs on activation, on F5, on the refresh button, and on each one-second
 * timer tick while auto refresh is checked.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    public partial class GenericTextWindow
    {
        private readonly Func<string> _textFunc;
        private readonly string _title;
        private readonly DispatcherTimer _timer;

        public GenericTextWindow(string title, Func<string> textFunc)
        {
            _title = title;
            _textFunc = textFunc;

            // The timer starts disabled. Only activation or checking the box starts it, and
            // closing the window stops it.
            _timer = new DispatcherTimer {IsEnabled = false, Interval = TimeSpan.FromSeconds(1)};
            _timer.Tick += (sender, args) =>
            {
                Refresh();
            };

            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance, with its timer, usable for the
            // next Show.
            e.Cancel = true;
            _timer.IsEnabled = false;
            Hide();
        }

        protected override void OnActivated(System.EventArgs e)
        {
            base.OnActivated(e);

            // The timer is turned back on only if the checkbox asks for it, because closing turned
            // it off.
            _timer.IsEnabled = CheckBoxRefreshAutomatically.IsChecked.GetValueOrDefault();
            Refresh();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            Title = $@"{_title} (updated: {DateTime.Now})";
            TextBoxGenericText.Text = _textFunc.Invoke();
        }

        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void CheckBoxRefreshAutomatically_Checked(object sender, RoutedEventArgs e)
        {
            // While the window is hidden the timer stays off, and OnActivated enables it when the
            // window is shown again.
            if (Visibility == Visibility.Visible)
            {
                _timer.IsEnabled = true;
            }
        }

        private void CheckBoxRefreshAutomatically_Unchecked(object sender, RoutedEventArgs e)
        {
            _timer.IsEnabled = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
