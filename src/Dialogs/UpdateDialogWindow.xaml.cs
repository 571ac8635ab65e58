using System.Windows;

namespace ADPermissionsReporter.Dialogs;

/// <summary>
/// Interaction logic for UpdateDialogWindow.xaml
/// </summary>
public partial class UpdateDialogWindow : Window
{
    public UpdateDialogWindow()
    {
        // Creates the progressBar field from the XAML; it is null until this runs.
        this.InitializeComponent();
    }
}
