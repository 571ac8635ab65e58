/*
 * Code-behind for the question window; InitializeComponent loads its XAML layout.
 */
using System.Windows;

namespace ADPermissionsReporter.Dialogs;

public partial class YesNoQuestionDialogWindow : Window
{
    public YesNoQuestionDialogWindow()
    {
        this.InitializeComponent();
    }
}
