/*
 * Code-behind for a WPF settings view whose constructor builds the control from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using AdysTech.CredentialManager;

using ADPermissionsReporter.ViewModels;

namespace ADPermissionsReporter.Views.SubViews
{
    /// <summary>
    /// Interaction logic for SettingsUserControl.xaml
    /// </summary>
    public partial class SettingsUserControl : UserControl
    {
        public SettingsUserControl()
        {
            // Creates the elements declared in the XAML and connects them to this class, so any
            // later access to those elements must come after this call.
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void defaultPwd_PasswordChanged(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
