/*
 * Shows the program's dialogs, each over the owner window passed in, and returns a result object
 * telling how the user closed it. The yes/no dialog's button labels default to Yes and No.
 */
using ADPermissionsReporter.Models;
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    /// <summary>
    /// Opens the program's dialogs and message boxes.
    /// </summary>
    public interface IDialogFacade
    {
        DialogResultBase ShowUpdateDialog(Window owner, NewVersionInfo versionInfo);
        DialogResultBase ShowYesNoQuestionDialog(Window owner, string title, string question, string positiveLabel = "Yes", string negativeLabel = "No", bool showAskLater = false);
        SelectContainerDialogResult ShowSelectContainerDialog(Window owner, Profile profile, bool onlyOneLocation = false);
        DialogResultBase ShowRegisterLicenseDialog(Window owner);
    }
}
