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
            // The view is reused when another profile tab opens: its typed password must not carry over.
            DataContextChanged += (_, _) => PasswordBox.Clear();
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is handed to the view model.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = (PasswordBox)sender;
            ((ProfileViewModel)DataContext).SetPassword(box.Password);
        }
    }
}
