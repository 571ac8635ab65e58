/*
 * Common view model for modal dialogs. Its Save and Cancel commands receive the window as their
 * parameter and ask the overridable SaveData or CancelData hook whether closing is allowed. On
 * true they record PositiveResult or NegativeResult in UserDialogResult and close the window.
 * Subclasses change behaviour by overriding the hooks or the two result fields.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    public partial class DialogViewModelBase : ObservableObject
    {
        internal readonly ILogger<DialogViewModelBase> _log;

        public DialogResult UserDialogResult { get; set; }

        [ObservableProperty]
        private string dialogTitle = "Dialog";

        public DialogResult PositiveResult = DialogResult.Save;
        public DialogResult NegativeResult = DialogResult.Cancel;

        public DialogViewModelBase(ILogger<DialogViewModelBase> logger)
        {
            _log = logger;
        }

        #region Commands
        [RelayCommand]
        private void Cancel(object window)
        {
            if (CancelData())
            {
                CloseDialogWithResult((Window)window, NegativeResult);
            }
        }

        [RelayCommand]
        private void Save(object window)
        {
            // A false SaveData keeps the dialog open, so a subclass can reject input without
            // closing.
            if (SaveData(window))
            {
                CloseDialogWithResult((Window)window, PositiveResult);
            }
        }
        #endregion

        #region Data
        public virtual bool SaveData(object window)
        {
            return true;
        }
        public virtual bool CancelData()
        {
            return true;
        }
        public virtual void Setup()
        { }
        public virtual void CleanUpData()
        { }

        public void CloseDialogWithResult(Window dialog, DialogResult result)
        {
            // The result is stored before closing so it is already set when ShowDialog returns in
            // the caller. Setting the window's DialogResult is what ends ShowDialog.
            UserDialogResult = result;
            if (dialog is not null)
                dialog.DialogResult = true;
        }
        #endregion
    }
}
