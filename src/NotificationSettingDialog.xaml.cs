/*
 * Edits the warning percentage, critical percentage and reboot delay directly on a shared
 * UwfConfig, which is bound as the DataContext. The constructor snapshots the three values so
 * Cancel can roll them back. A binding-group rule checks the two percentages against each other,
 * and losing focus on a text box commits that group. On OK, one UpdateUWFConfiguration call is
 * sent for each setting that differs from its snapshot.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;

namespace LanteZa
{
    /// <summary>
    /// Cross-field rule: both percentages must parse as integers within 0 to 100, and warning must
    /// be strictly below critical. For example, 70 and 90 pass, 80 and 80 fail, and 101 fails the
    /// range check. An empty group counts as valid.
    /// </summary>
    class NotificcationSettingsRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            BindingGroup bindingGroup = (BindingGroup)value;

            if (bindingGroup.Items.Count == 0)
            {
                return ValidationResult.ValidResult;
            }

            // Only the first item in the group is checked. GetValue returns the proposed value
            // that has not been committed yet, read as the text box string, so the rule sees what
            // the user typed before it reaches the config.
            UwfConfig source = (UwfConfig)bindingGroup.Items[0];
            string warningStr = (string)bindingGroup.GetValue(source, "WaringPercentage");

            int warningValue = 0;
            if (!Int32.TryParse(warningStr, out warningValue))
            {
                return new ValidationResult(false, "Invalid input.");
            }

            string criticalStr = (string)bindingGroup.GetValue(source, "CriticalPercentage");

            int criticalValue = 0;
            if (!Int32.TryParse(criticalStr, out criticalValue))
            {
                return new ValidationResult(false, "Invalid input");
            }

            if (warningValue < 0 || warningValue > 100)
            {
                return new ValidationResult(false, "Invalid input.");
            }

            if (criticalValue < 0 || criticalValue > 100)
            {
                return new ValidationResult(false, "Invalid input.");
            }

            if (warningValue >= criticalValue)
            {
                return new ValidationResult(false, "Warning Percentage value must be less than Critical Percentage value.");
            }

            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Interaction logic for NotificationSettingDialog.xaml
    /// </summary>
    public partial class NotificationSettingDialog : Window
    {
        private UwfConfig m_uwfConfig = null;
        /// <summary>
        /// Values from when the dialog opened. OK compares against them to decide what to send, and
        /// Cancel writes them back.
        /// </summary>
        private int m_tempWarningPercentage;
        private int m_tempCriticalPercentage;
        private int m_tempRebootDelay;

        public NotificationSettingDialog(UwfConfig uwfConfig)
        {
            InitializeComponent();

            m_uwfConfig = uwfConfig;
            this.DataContext = m_uwfConfig;

            m_tempWarningPercentage = m_uwfConfig.WaringPercentage;
            m_tempCriticalPercentage = m_uwfConfig.CriticalPercentage;
            m_tempRebootDelay = m_uwfConfig.RebootDelay;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                // Moving focus to the button lets a text box that is still being edited lose
                // focus. txt_LostFocus then commits the binding group, so the error check below
                // sees the latest input.
                FocusManager.SetFocusedElement(this, (Button)sender);

                if (Validation.GetHasError(this.settingsGridRoot))
                {
                    return;
                }

                try
                {
                    // Each changed setting is sent with its own update option, and unchanged ones
                    // are skipped. If a later call throws, the earlier ones have already been
                    // applied.
                    if (m_tempWarningPercentage != m_uwfConfig.WaringPercentage)
                    {
                        App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.WarningPercentage);
                    }

                    if (m_tempCriticalPercentage != m_uwfConfig.CriticalPercentage)
                    {
                        App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.CriticalPercentage);
                    }

                    if (m_tempRebootDelay != m_uwfConfig.RebootDelay)
                    {
                        App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.RebootDelay);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Change notification settings failed");
                    // The dialog stays open, so that Cancel can still restore the unsaved values.
                    return;
                }
            }

            this.Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The setters raise PropertyChanged, so the bound text boxes show the restored values
            // as well.
            m_uwfConfig.WaringPercentage = m_tempWarningPercentage;
            m_uwfConfig.CriticalPercentage = m_tempCriticalPercentage;
            m_uwfConfig.RebootDelay = m_tempRebootDelay;
            this.Close();
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits in the group are discarded first, so uncommitted text cannot later
            // overwrite the defaults. The defaults go only into the model, and nothing is sent
            // until OK finds a difference from the snapshot.
            this.waningCriticalBindingGroup.CancelEdit();

            m_uwfConfig.WaringPercentage = App.DataProvider.DefaultWarningPercentage;
            m_uwfConfig.CriticalPercentage = App.DataProvider.DefaultCriticalPercentage;
            m_uwfConfig.RebootDelay = App.DataProvider.DefaultRebootDelay;
        }

        private void txt_LostFocus(object sender, RoutedEventArgs e)
        {
            // Committing runs NotificcationSettingsRule. If it fails, the source properties keep
            // their old values and the group reports an error.
            this.waningCriticalBindingGroup.CommitEdit();
        }
    }
}
