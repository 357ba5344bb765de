using System.Windows;

namespace DataTrac.Utilities
{
    /// <summary>
    /// Offers an update: Install and Ignore both give DialogResult true, Ignore also sets Ignore;
    /// Later gives false.
    /// </summary>
    public partial class UpdateDialog : Window
    {
        public UpdateDialog(string title, string message)
        {
            InitializeComponent();

            Title = title;
            MessageText.Text = message;
        }

        public bool Ignore { get; private set; }

        private void OnInstall(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnIgnore(object sender, RoutedEventArgs e)
        {
            Ignore = true;
            DialogResult = true;
        }
    }
}
