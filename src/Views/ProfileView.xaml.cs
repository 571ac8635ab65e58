using ADPermissionsReporter.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ADPermissionsReporter.Views
{
    public partial class ProfileView : UserControl
    {
        public ProfileView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is handed to the view model.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            (DataContext as ProfileViewModel)?.SetPassword(box.Password);
        }
    }
}
