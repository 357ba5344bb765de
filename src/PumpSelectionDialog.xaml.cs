/*
 * Builds one Choice row per compatible pump other than the source, and shows the caller-set texts
 * once the window has loaded. Clicking the action button locks every row, then awaits Action on
 * each ticked pump one after another, updating that row's status and the done count as it goes. A
 * failure marks only that row, and the loop goes on with the next pump.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DataTrac
{
    /// <summary>
    /// Lets the user tick pumps compatible with a source pump, then runs Action on each ticked
    /// pump in turn, showing how many have been done and which failed.
    /// </summary>
    public partial class PumpSelectionDialog : Window
    {
        private List<Choice> choices;

        public PumpSelectionDialog(PumpIdentifier sourcePump, List<PumpIdentifier> compatiblePumps)
        {
            InitializeComponent();

            choices = compatiblePumps.Where(p => p.SerialNumber != sourcePump.SerialNumber)
                                     .Select(p => new Choice() { Pump = p }).ToList();
            PumpList.ItemsSource = choices;
            // The text properties are set after construction, for example in an object
            // initializer, so they are read only when the window loads.
            Loaded += (sender, e) =>
            {
                InstructionsText.Text = Instructions;
                ActionButton.Content = Label;
            };
        }

        public string Instructions { get; set; }

        public string ProgressMessage { get; set; }

        /// <summary>
        /// Formats the pumps done ({0}) of those ticked ({1}).
        /// </summary>
        public string ProgressDetail { get; set; }

        /// <summary>
        /// Shown when any pump failed.
        /// </summary>
        public string FailureDetail { get; set; }

        public string Label { get; set; }

        public Func<PumpIdentifier, Task> Action { get; set; }

        private async void OnAction(object sender, RoutedEventArgs e)
        {
            // Ticks are read once here; an empty selection leaves the dialog unchanged.
            List<Choice> selected = choices.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                return;
            }

            InstructionsText.Text = ProgressMessage;
            // From here on the action button stays disabled and every row, ticked or not, is
            // locked, so the action runs only once per dialog.
            ActionButton.IsEnabled = false;
            foreach (Choice choice in choices)
            {
                choice.CanSelect = false;
            }

            int done = 0;
            bool failed = false;
            DetailText.Text = string.Format(ProgressDetail, done, selected.Count);
            foreach (Choice choice in selected)
            {
                choice.Status = "Copying...";
                try
                {
                    // Pumps are handled one at a time: the next starts only after this one's task
                    // finishes.
                    await Action(choice.Pump);
                    choice.Status = "Done";
                    done++;
                }
                catch (Exception ex)
                {
                    choice.Status = ex is PumpBusyException ? "Failed: pump busy" : "Failed";
                    failed = true;
                }
                // done counts successes only: with three ticked and the second failing, the detail
                // is last formatted with 2 and 3.
                DetailText.Text = string.Format(ProgressDetail, done, selected.Count);
            }

            if (failed)
            {
                DetailText.Text += Environment.NewLine + FailureDetail;
            }
            // Only the close button's text changes; the dialog stays open so the user can read
            // each row's result.
            CloseButton.Content = "Close";
        }

        /// <summary>
        /// A row of the pump list.
        /// </summary>
        public class Choice : INotifyPropertyChanged
        {
            private bool canSelect = true;
            private string status;

            public event PropertyChangedEventHandler PropertyChanged;

            public PumpIdentifier Pump { get; set; }

            public bool IsSelected { get; set; }

            public bool CanSelect
            {
                get { return canSelect; }
                set { canSelect = value; Changed("CanSelect"); }
            }

            public string Status
            {
                get { return status; }
                set { status = value; Changed("Status"); }
            }

            private void Changed(string name)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }
}
