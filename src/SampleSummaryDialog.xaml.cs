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
    }
}
