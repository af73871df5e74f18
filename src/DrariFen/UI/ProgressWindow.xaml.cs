/*
 * Shows a progress bar that animates toward a target percentage and offers a cancellation token
 * for the work it tracks. A 50 ms DispatcherTimer raises the shown percent by one per tick until
 * it reaches _targetPercent, so a jump from 0 to 40 takes about two seconds to display.
 * UpdateProgress, Complete and CloseWindow can be called from any thread, and each re-invokes
 * itself on the UI thread before touching controls. The Cancel button only signals the token; the
 * running work must check it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DrariFen.UI
{
    public partial class ProgressWindow : Window
    {
        private DispatcherTimer _timer;
        private int _targetPercent;
        private int _currentPercent;
        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Becomes true once the Cancel button has been clicked.
        /// </summary>
        public bool IsCancelled => _cts?.IsCancellationRequested ?? false;
        public System.Threading.CancellationToken CancellationToken => _cts?.Token ?? System.Threading.CancellationToken.None;

        public ProgressWindow()
        {
            InitializeComponent();
            _cts = new System.Threading.CancellationTokenSource();

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _timer.Tick += (s, e) =>
            {
                if (_currentPercent < _targetPercent)
                {
                    // One step per 50 ms tick gives at most 20 percent per second.
                    _currentPercent++;
                    ProgressBar.Value = _currentPercent;
                    PercentText.Text = $"{_currentPercent}%";
                }
            };
            _timer.Start();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling does not close the window; the button is disabled so a second click
            // cannot be made.
            _cts?.Cancel();
            CancelButton.IsEnabled = false;
            CancelButton.Content = "CANCELLING";
            StatusText.Text = "Cancelling...";
        }

        public void UpdateProgress(int percent, string status)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the calling thread waits until the UI update has run.
                Dispatcher.Invoke(() => UpdateProgress(percent, status));
                return;
            }

            // Only the upper bound is clamped, so 150 becomes 100.
            _targetPercent = Math.Min(percent, 100);
            StatusText.Text = status;

            // The timer only counts up, so a lower target would never be shown; this snaps the bar
            // down at once.
            if (_currentPercent > _targetPercent)
            {
                _currentPercent = _targetPercent;
                ProgressBar.Value = _currentPercent;
                PercentText.Text = $"{_currentPercent}%";
            }
        }

        public void Complete()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(Complete);
                return;
            }

            _targetPercent = 100;
            _currentPercent = 100;
            ProgressBar.Value = 100;
            PercentText.Text = "100%";
            StatusText.Text = "Done!";
            // With the timer stopped, a later UpdateProgress still changes the target, but the bar
            // no longer animates up to it.
            _timer?.Stop();
        }

        public void CloseWindow()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(CloseWindow);
                return;
            }

            _timer?.Stop();
            Close();
        }
    }
}
