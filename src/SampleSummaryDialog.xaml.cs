using System.Collections.Generic;
using System.Windows;

namespace PumpCommon
{
    /// <summary>
    /// Lists the figures of the sample that was just stopped, a label and a value a row.
    /// </summary>
    public partial class SampleSummaryDialog : Window
    {
        public SampleSummaryDialog(Window owner, List<KeyValuePair<string, string>> summary)
        {
            InitializeComponent();

            Owner = owner;
            SummaryItems.ItemsSource = summary;
        }

        /// <summary>
        /// The tab shows this window modeless, where IsCancel alone does not close it.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
