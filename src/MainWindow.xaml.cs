/*
 * Shows the main view model's screens and its tab strip. Each screen's view is built once from its
 * type's DataTemplate and cached by ViewModelId until its tab closes. A change of ActiveVM decides
 * which cached view fills ActiveScreen. Tab events from the view model add or remove a radio
 * button in TabButtons, and that button's command switches the active screen.
 */
using ADPermissionsReporter.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ADPermissionsReporter
{
    /// <summary>
    /// The main window: the fixed screens, one button per open tab, and the active screen.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        /// <summary>
        /// Each open screen's own view, kept while its tab is open.
        /// </summary>
        private readonly Dictionary<int, FrameworkElement> _views = new();

        /// <summary>
        /// ShowActiveView runs after subscribing, so a screen already active when the window is
        /// built still gets shown.
        /// </summary>
        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.OnNewTab += ViewModel_OnNewTab;
            viewModel.OnRemoveTab += ViewModel_OnRemoveTab;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            ShowActiveView();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ActiveVM))
                ShowActiveView();
        }

        /// <summary>
        /// Shows the active screen's view, made from its DataTemplate on the screen's first visit.
        /// </summary>
        private void ShowActiveView()
        {
            var vm = _viewModel.ActiveVM;
            // Views are cached by ViewModelId, so returning to a tab shows the same view instance
            // with its state instead of a new one.
            if (vm is not null && !_views.ContainsKey(vm.ViewModelId))
            {
                // FindResource throws when no DataTemplate is keyed to the view model's type.
                // LoadContent builds a fresh element tree, whose DataContext is then set
                // explicitly.
                var view = (FrameworkElement)((DataTemplate)FindResource(new DataTemplateKey(vm.GetType()))).LoadContent();
                view.DataContext = vm;
                _views[vm.ViewModelId] = view;
            }
            ActiveScreen.Content = vm is null ? null : _views[vm.ViewModelId];
        }

        private void ViewModel_OnNewTab(object? sender, NewTabEventArgs e)
        {
            var text = new TextBlock { Text = e.TabName, VerticalAlignment = VerticalAlignment.Center };
            var close = new Button
            {
                Content = "✕",
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                Command = _viewModel.CloseTabCommand,
                CommandParameter = e.ViewModelId
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(text);
            content.Children.Add(close);

            // A shared GroupName makes the tab buttons mutually exclusive. They are drawn with the
            // ToggleButton style.
            var tabButton = new RadioButton
            {
                GroupName = "Tabs",
                Tag = e.ViewModelId,
                Margin = new Thickness(2),
                Content = content,
                Style = (Style)FindResource(typeof(ToggleButton)),
                Command = _viewModel.SwitchActiveActionsAsyncCommand,
                CommandParameter = e.ViewModelId
            };
            TabButtons.Children.Add(tabButton);
            e.MenuText = text;
            // The new tab becomes the active screen.
            tabButton.IsChecked = true;
            // Setting IsChecked does not run the button's Command, so the switch is executed
            // directly.
            _viewModel.SwitchActiveActionsAsyncCommand.Execute(e.ViewModelId);
        }

        private void ViewModel_OnRemoveTab(object? sender, RemoveTabEventArgs e)
        {
            // Dropping the cached view means a screen reopened under the same id gets a fresh
            // view.
            _views.Remove(e.ActionViewModelId);
            var tabButton = TabButtons.Children.OfType<RadioButton>().FirstOrDefault(b => Equals(b.Tag, e.ActionViewModelId));
            if (tabButton is not null)
                TabButtons.Children.Remove(tabButton);
        }
    }
}
