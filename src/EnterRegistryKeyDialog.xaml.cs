/*
 * Collects one new registry exclusion from the user and applies it to the shared UwfConfig. The
 * text box is bound to a fresh ExcludedFile, and a non-empty rule is attached to that binding when
 * the window loads. On OK the entry is appended to ExcludedRegistries and App.DataProvider is
 * asked for a registry-exclusion update. If that update fails or throws, the entry is taken out of
 * the list again.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace LanteZa
{
    /// <summary>
    /// Fails on null and on an empty string, with a different message for each; every other string
    /// passes, including one made only of spaces. The bound value is expected to be a string.
    /// </summary>
    public class NonEmptyTextRule : ValidationRule
    {
        public NonEmptyTextRule()
        {
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, "Invalid input");
            }

            string text = (string)value;
            if (String.IsNullOrEmpty(text))
            {
                return new ValidationResult(false, "Input cannot be empty");
            }

            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Interaction logic for EnterRegistryKeyDialog.xaml
    /// </summary>
    public partial class EnterRegistryKeyDialog : Window
    {
        private UwfConfig m_uwfConfig = null;
        private ExcludedFile m_excludedRegistry = null;

        public EnterRegistryKeyDialog(UwfConfig uwfConfig)
        {
            InitializeComponent();

            m_uwfConfig = uwfConfig;
            // The new entry starts with an empty path, a pending-item icon and DataSrcUpdate set
            // to Add, which tells the data provider that the entry still has to be added.
            m_excludedRegistry = new ExcludedFile();
            m_excludedRegistry.FilePath = String.Empty;
            m_excludedRegistry.ImagePath = "Images/TobeAdded.ico";
            m_excludedRegistry.DataSrcUpdate = ExcludedItemUpdateOption.Add;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext has to be set before the binding's source resolves to this entry,
            // and the rule is attached to the binding declared in XAML.
            this.DataContext = m_excludedRegistry;

            Binding binding = BindingOperations.GetBinding(this.newRegistryKeyTxtBox, TextBox.TextProperty);
            binding.ValidationRules.Add(new NonEmptyTextRule());
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                // Pushing the text to the source here runs the validation rule even if the user
                // never left the text box. An empty box therefore sets HasError, and OK returns
                // with the dialog still open.
                BindingExpression bindingExpression = this.newRegistryKeyTxtBox.GetBindingExpression(TextBox.TextProperty);
                bindingExpression.UpdateSource();

                if (Validation.GetHasError(this.newRegistryKeyTxtBox))
                {
                    return;
                }

                bool bUpdated = false;
                try
                {
                    // The entry is added before the update call because UpdateUWFConfiguration is
                    // given the whole config, including this list.
                    m_uwfConfig.ExcludedRegistries.Add(m_excludedRegistry);
                    bUpdated = App.DataProvider.UpdateUWFConfiguration(m_uwfConfig, UpdateOption.RegistryExclusion);
                    if (!bUpdated)
                    {
                        MessageBox.Show("Add registry key failed", "Invalid key");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Add registry key failed");
                } 

                // A false result or an exception both leave bUpdated false, so the list returns to
                // its earlier contents. The dialog then closes in every case except a validation
                // error.
                if (!bUpdated)
                {
                    m_uwfConfig.ExcludedRegistries.Remove(m_excludedRegistry);
                }
            }

            this.Close();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
