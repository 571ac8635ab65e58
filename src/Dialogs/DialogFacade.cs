/*
 * Opens the application's modal dialogs and plain message boxes and hands back what the user
 * chose. Each custom dialog follows the same path. It creates the window and gives it an owner. It
 * pushes inputs into the view model found in the window's DataContext, blocks on ShowDialog, then
 * reads UserDialogResult and any extra output back from that same view model. The view model
 * carries data both into and out of the window, so a result is only meaningful after ShowDialog
 * returns.
 */
using Microsoft.Extensions.Logging;
using ADPermissionsReporter.Models;
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    public class DialogFacade : IDialogFacade
    {
        private readonly ILogger<DialogFacade> _log;

        public DialogFacade(ILogger<DialogFacade> logger)
        {
            _log = logger;
        }

        public DialogResultBase ShowUpdateDialog(Window owner, NewVersionInfo versionInfo)
        {
            UpdateDialogWindow updateWindow = new();
            // A null owner falls back to the application's main window, so the dialog is still
            // owned by a window of the application.
            if (owner is not null)
                updateWindow.Owner = owner;
            else
                updateWindow.Owner = Application.Current.MainWindow;
            (updateWindow.DataContext as UpdateDialogViewModel).DialogTitle = "Update";
            (updateWindow.DataContext as UpdateDialogViewModel).VersionInfo = versionInfo;
            // ShowDialog blocks until the view model's CloseDialogWithResult sets the window's
            // DialogResult or the user closes the window. In the latter case UserDialogResult
            // keeps whatever value it held before.
            updateWindow.ShowDialog();
            return new DialogResultBase
            {
                DialogResult = (updateWindow.DataContext as UpdateDialogViewModel).UserDialogResult
            };
        }
        
        /// <summary>
        /// The negative button is always shown, and the third "Ask later" option only when
        /// showAskLater is true. The caller tells the choices apart by the returned DialogResult.
        /// </summary>
        public DialogResultBase ShowYesNoQuestionDialog(Window owner, string title, string question, string positiveLabel = "Yes", string negativeLabel = "No", bool showAskLater = false)
        {
            YesNoQuestionDialogWindow dialog = new();
            if (owner is not null)
                dialog.Owner = owner;
            else
                dialog.Owner = Application.Current.MainWindow;

            (dialog.DataContext as YesNoQuestionDialogViewModel).DialogTitle = title;
            (dialog.DataContext as YesNoQuestionDialogViewModel).Message = question;
            (dialog.DataContext as YesNoQuestionDialogViewModel).ShowNegative = Visibility.Visible;
            (dialog.DataContext as YesNoQuestionDialogViewModel).PositiveLabel = positiveLabel;
            (dialog.DataContext as YesNoQuestionDialogViewModel).NegativeLabel = negativeLabel;
            (dialog.DataContext as YesNoQuestionDialogViewModel).ShowMiddleOption = showAskLater ? Visibility.Visible : Visibility.Collapsed;
            (dialog.DataContext as YesNoQuestionDialogViewModel).MiddleLabel = "Ask later";
            dialog.ShowDialog();
            return new DialogResultBase
            {
                DialogResult = (dialog.DataContext as YesNoQuestionDialogViewModel).UserDialogResult
            };
        }

        /// <summary>
        /// MoveToOU and CurrentProfile must be set before Setup, because Setup reads MoveToOU to
        /// pick the info text and CurrentProfile to find the domain. An exception rethrown by Setup
        /// leaves this method before the window is shown.
        /// </summary>
        public SelectContainerDialogResult ShowSelectContainerDialog(Window owner, Profile profile, bool onlyOneLocation = false)
        {
            _log.LogDebug("SelectContainerDialogResult - call.");

            SelectContainerDialogWindow dialog = new();
            if (owner is not null)
                dialog.Owner = owner;
            else
                dialog.Owner = Application.Current.MainWindow;
            (dialog.DataContext as SelectContainerDialogViewModel).DialogTitle = "Select...";
            (dialog.DataContext as SelectContainerDialogViewModel).MoveToOU = onlyOneLocation;
            (dialog.DataContext as SelectContainerDialogViewModel).CurrentProfile = profile;
            (dialog.DataContext as SelectContainerDialogViewModel).Setup();
            dialog.ShowDialog();
            // Paths holds every checked location from the tree. SaveData fills it, so after a
            // cancel it holds whatever it held before, which is empty for a fresh view model.
            return new SelectContainerDialogResult
            {
                DialogResult = (dialog.DataContext as SelectContainerDialogViewModel).UserDialogResult,
                Paths = (dialog.DataContext as SelectContainerDialogViewModel).SelectedLocations
            };
        }

        public void ShowMessage(string title, string message)
        {
            _ = MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        public bool ShowYesNoDialog(string title, string message)
        {
            // Any result other than the Yes button gives false.
            return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
        public void ShowError(string title, string message)
        {
            _ = MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>
        /// The dialog closes with a positive result only after its view model has registered the
        /// entered key.
        /// </summary>
        public DialogResultBase ShowRegisterLicenseDialog(Window owner)
        {
            RegisterLicenseDialogWindow registerLicenseWindow = new();
            if (owner is not null)
                registerLicenseWindow.Owner = owner;
            else
                registerLicenseWindow.Owner = Application.Current.MainWindow;
            (registerLicenseWindow.DataContext as RegisterLicenseDialogViewModel).DialogTitle = "License";
            registerLicenseWindow.ShowDialog();
            return new DialogResultBase()
            {
                DialogResult = (registerLicenseWindow.DataContext as RegisterLicenseDialogViewModel).UserDialogResult
            };
        }
    }
}
