/*
 * Modal password prompt: OK copies the entered password into inputString and sets DialogResult to
 * true, which closes a dialog opened with ShowDialog, while Cancel sets it to false and leaves
 * inputString empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace Supertitle
{
    /// <summary>
    /// Interaction logic for PasswordInput.xaml
    /// </summary>
    public partial class PasswordInput : Window
    {
        public string inputString = "";

        public PasswordInput()
        {
            InitializeComponent();

            passwordBox.Focus();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            inputString = passwordBox.Password;
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
