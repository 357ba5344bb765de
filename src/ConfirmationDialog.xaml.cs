using System.Windows;

namespace DataTrac
{
    /// <summary>
    /// Asks the user to confirm an action; DialogResult is true when confirmed.
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        /// <param name="okIsDefault">Whether Enter confirms; otherwise Enter cancels.</param>
        public ConfirmationDialog(string title, string message, string okText, string cancelText, bool okIsDefault)
        {
            InitializeComponent();

            Title = title;
            MessageText.Text = message;
            OkButton.Content = okText;
            CancelButton.Content = cancelText;
            OkButton.IsDefault = okIsDefault;
            CancelButton.IsDefault = !okIsDefault;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
