/*
 * Code-behind that only loads the license registration window's markup.
 */
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    public partial class RegisterLicenseDialogWindow : Window
    {
        public RegisterLicenseDialogWindow()
        {
            InitializeComponent();
        }
    }
}
