/*
 * Loads the saved pressure unit, temperature unit and STP temperature and pressure from the
 * application settings into the dialog's controls, and writes them back on OK. Combo box items are
 * matched to enum values by their string Tag, which must equal the enum member name: loading
 * compares the Tag with ToString, and saving passes the Tag to Enum.Parse. STP values are shown
 * and parsed in the current culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DataTrac.Utilities
{
    /// <summary>
    /// Edits the program's display units and the standard conditions used for STP volumes.
    /// DialogResult is true once the settings are saved.
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public SettingsDialog()
        {
            InitializeComponent();

            Properties.Settings settings = Properties.Settings.Default;
            Select(PressureUnit, settings.AtmosphericPressureUnit.ToString());
            Select(TemperatureUnit, settings.TemperatureUnit.ToString());
            STPTemperature.Text = settings.STPTemperature.ToString(CultureInfo.CurrentCulture);
            STPPressure.Text = settings.STPPressure.ToString(CultureInfo.CurrentCulture);
        }

        private static void Select(ComboBox box, string tag)
        {
            // When no item's Tag matches, FirstOrDefault gives null and the box is left with no
            // selection.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            double temperature;
            double pressure;
            // Both numbers must parse before anything is written, so an entry such as "abc"
            // returns early and leaves every setting unchanged, the units included.
            if (!double.TryParse(STPTemperature.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out temperature) ||
                !double.TryParse(STPPressure.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out pressure))
            {
                ErrorText.Text = "Please enter the STP temperature and pressure as numbers.";
                return;
            }

            Properties.Settings settings = Properties.Settings.Default;
            // With no selection, for example when Select found no matching Tag, the stored unit is
            // kept as it was.
            if (PressureUnit.SelectedItem != null)
            {
                settings.AtmosphericPressureUnit = (AtmosphericPressureUnit)Enum.Parse(typeof(AtmosphericPressureUnit), (string)((ComboBoxItem)PressureUnit.SelectedItem).Tag);
            }
            if (TemperatureUnit.SelectedItem != null)
            {
                settings.TemperatureUnit = (TemperatureUnit)Enum.Parse(typeof(TemperatureUnit), (string)((ComboBoxItem)TemperatureUnit.SelectedItem).Tag);
            }
            settings.STPTemperature = temperature;
            settings.STPPressure = pressure;
            settings.Save();

            // Setting DialogResult closes a dialog shown with ShowDialog, which then returns true;
            // the early return above leaves it open showing the error.
            DialogResult = true;
        }
    }
}
