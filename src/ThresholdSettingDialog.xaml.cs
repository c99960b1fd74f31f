/*
 * Edits the next-session maximum overlay size on a shared UwfConfig. The value captured at
 * construction is restored on Cancel. A range rule allows 16 up to half of
 * App.DataProvider.PhysicalMemSize. OK sends an overlay-size update only if the value differs from
 * the captured one.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace LanteZa
{
    /// <summary>
    /// Accepts integer text within Min and Max inclusive. For example, with Min 16 and Max 2048,
    /// "2049" fails with "Number out of range [16 - 2048]" and "abc" fails as a bad format.
    /// </summary>
    public class NumberRangeRule : ValidationRule
    {
        public NumberRangeRule()
        {
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) 
        {
            int num = 0;

            if (!Int32.TryParse((string)value, out num))
            {
                return new ValidationResult(false, "Invalid number format");
            }

            if (num < Min || num > Max)
            {
                return new ValidationResult(false, String.Format("Number out of range [{0} - {1}]", Min, Max));
            }

            return ValidationResult.ValidResult;
        }

        public int Min { get; set; }
        public int Max { get; set; }
    }

    /// <summary>
    /// Interaction logic for ThresholdSettingDialog.xaml
    /// </summary>
    public partial class ThresholdSettingDialog : Window
    {
        private UwfConfig m_uwfConfig = null;
        private UInt32 m_tempMaxOverlaySizeNext;

        public ThresholdSettingDialog(UwfConfig uwfConfig)
        {
            InitializeComponent();

            m_uwfConfig = uwfConfig;
            m_tempMaxOverlaySizeNext = m_uwfConfig.MaxOverlaySizeNext;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = m_uwfConfig;

            Binding binding = BindingOperations.GetBinding(this.threholdValeTxtBox, TextBox.TextProperty);
            // PhysicalMemSize is converted to int before halving, so a size of 4096 gives Max
            // 2048.
            binding.ValidationRules.Add(new NumberRangeRule() { Min = 16, Max = (int)App.DataProvider.PhysicalMemSize / 2 });
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                // No UpdateSource call here, so the check relies on validation the binding has
                // already run.
                if (Validation.GetHasError(this.threholdValeTxtBox))
                {
                    return;
                }

                try
                {
                    if (m_tempMaxOverlaySizeNext != m_uwfConfig.MaxOverlaySizeNext)
                    {
                        App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.OverlaySize);
                    } 
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Change UWF threshold size failed");
                    // The dialog stays open, so that Cancel can still restore the unapplied size.
                    return;
                }
            }

            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // The setter notifies, so the bound text box shows the restored size.
            m_uwfConfig.MaxOverlaySizeNext = m_tempMaxOverlaySizeNext;
            this.Close();
        }
    }
}
