/*
 * Modal window that lets the user pick a client locale from a supplied list, with a given default
 * preselected, and hands the choice back through an out parameter.
 */
using System.Windows;
using Dalnerex.Library;

namespace Dalnerex.Dialogs
{
    public partial class ClientLocaleDialog : Window
    {
        public ClientLocaleDialog(List<string> locales, string defaultLocale)
        {
            InitializeComponent();
            LocaleComboBox.ItemsSource = locales;

            // IndexOf needs an exact, case-sensitive match. If the default is not in the list, the
            // first entry is selected instead.
            var defaultIndex = locales.IndexOf(defaultLocale);
            if (defaultIndex >= 0)
            {
                LocaleComboBox.SelectedIndex = defaultIndex;
            }
            else
            {
                LocaleComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The combo box value is read after the modal loop ends, whether or not the dialog was
        /// confirmed. Callers need the returned result to tell whether OK was pressed.
        /// </summary>
        public bool? ShowDialog(out string selectedLocale)
        {
            Animations.FadeIn(this, 150);
            bool? result = ShowDialog();
            selectedLocale = (string)LocaleComboBox.SelectedValue;
            return result;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Animations.FadeOut(this, 150);
            DialogResult = true;
            Close();
        }
    }
}
