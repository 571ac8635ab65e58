/*
 * Backs a question dialog with up to three answers. The constructor maps the positive and negative
 * answers to the Yes and No results, and the generated MiddleCommand closes the window with
 * Cancel. Message, button labels and visibilities are bindable properties, and the middle option
 * starts hidden with an empty label.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ADPermissionsReporter.Dialogs;

/// <summary>
/// Dialog to ask the user a question with a positive an negative answer
/// </summary>
public partial class YesNoQuestionDialogViewModel : DialogViewModelBase
{
    private string _message;
    /// <summary>
    /// Left unset, this is Visibility.Visible, the enum's zero value, so the negative button shows
    /// by default.
    /// </summary>
    private Visibility _showNegative;
    private string _positiveLabel = "Yes";
    private string _negativeLabel = "No";
    private string _middleLabel = "";
    private Visibility _showMiddleOption = Visibility.Collapsed;

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public Visibility ShowNegative
    {
        get => _showNegative;
        set => SetProperty(ref _showNegative, value);
    }

    public string PositiveLabel
    {
        get => _positiveLabel;
        set => SetProperty(ref _positiveLabel, value);
    }

    public string NegativeLabel
    {
        get => _negativeLabel;
        set => SetProperty(ref _negativeLabel, value);
    }

    public string MiddleLabel
    {
        get => _middleLabel;
        set => SetProperty(ref _middleLabel, value);
    }

    public Visibility ShowMiddleOption
    {
        get => _showMiddleOption;
        set => SetProperty(ref _showMiddleOption, value);
    }

    public YesNoQuestionDialogViewModel(ILogger<YesNoQuestionDialogViewModel> logger) : base(logger)
    {
        PositiveResult = DialogResult.Yes;
        NegativeResult = DialogResult.No;
    }

    /// <summary>
    /// The generated MiddleCommand passes its command parameter here; a parameter that is not a
    /// Window reaches CloseDialogWithResult as null.
    /// </summary>
    [RelayCommand]
    private void Middle(object window)
    {
        // The dialog closes only when SaveData returns true; otherwise it stays open.
        if (SaveData(window))
        {
            // Close the dialog window.
            CloseDialogWithResult(window as Window, DialogResult.Cancel);
        }
    }


}
