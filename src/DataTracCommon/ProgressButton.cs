using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DataTrac
{
    /// <summary>
    /// A button that shows the progress of the pump operation it started: a running bar while
    /// the operation lasts, then a short success or failure message before its text returns.
    /// </summary>
    public class ProgressButton : Button
    {
        private const int MESSAGE_TIME = 1500;

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ProgressButton),
                                        new PropertyMetadata(string.Empty, (d, e) => ((ProgressButton)d).CancelProgress()));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public void ShowProgress()
        {
            Content = new ProgressBar() { IsIndeterminate = true, Width = 80, Height = 12 };
        }

        public void CancelProgress()
        {
            IsEnabled = true;
            Content = Text;
        }

        /// <summary>
        /// Shows the success message and returns at once; the text comes back by itself.
        /// </summary>
        public void ShowSuccess()
        {
            ShowSuccessAsync();
        }

        public Task ShowSuccessAsync()
        {
            return ShowMessage("\u2714 Done");
        }

        public Task ShowFailureAsync()
        {
            return ShowMessage("\u2716 Failed");
        }

        private async Task ShowMessage(string message)
        {
            IsEnabled = false;
            Content = message;
            await Task.Delay(MESSAGE_TIME);
            CancelProgress();
        }
    }
}
