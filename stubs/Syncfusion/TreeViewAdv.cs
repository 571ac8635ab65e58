// Stand-in for Syncfusion's TreeViewAdv: the stock WPF TreeView. Selecting an item
// whose IsLoadOnDemand is set raises LoadOnDemand, so the handler can fill its children, and the
// selected data item can be bound two-way through SelectedTreeItem.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Tools.Controls
{
    public class LoadonDemandEventArgs : RoutedEventArgs
    {
        public LoadonDemandEventArgs(RoutedEvent routedEvent, TreeViewItemAdv item) : base(routedEvent, item)
        {
            TreeViewItem = item;
        }

        public TreeViewItemAdv TreeViewItem { get; }
    }

    public delegate void LoadonDemandEventHandler(object sender, LoadonDemandEventArgs args);

    public class TreeViewAdv : TreeView
    {
        public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent(
            nameof(LoadOnDemand), RoutingStrategy.Bubble, typeof(LoadonDemandEventHandler), typeof(TreeViewAdv));

        public static readonly DependencyProperty SelectedTreeItemProperty = DependencyProperty.Register(
            nameof(SelectedTreeItem), typeof(object), typeof(TreeViewAdv),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event LoadonDemandEventHandler LoadOnDemand
        {
            add => AddHandler(LoadOnDemandEvent, value);
            remove => RemoveHandler(LoadOnDemandEvent, value);
        }

        public object? SelectedTreeItem
        {
            get => GetValue(SelectedTreeItemProperty);
            set => SetValue(SelectedTreeItemProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new TreeViewItemAdv();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItemAdv;

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            SelectedTreeItem = e.NewValue;
            base.OnSelectedItemChanged(e);
        }
    }

    public class TreeViewItemAdv : TreeViewItem
    {
        public static readonly DependencyProperty IsLoadOnDemandProperty = DependencyProperty.Register(
            nameof(IsLoadOnDemand), typeof(bool), typeof(TreeViewItemAdv), new PropertyMetadata(false));

        public bool IsLoadOnDemand
        {
            get => (bool)GetValue(IsLoadOnDemandProperty);
            set => SetValue(IsLoadOnDemandProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new TreeViewItemAdv();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItemAdv;

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // This stub raises LoadOnDemand when the item itself is selected, whereas Syncfusion's
            // TreeViewAdv raises it when the item is expanded.
            if (ReferenceEquals(e.OriginalSource, this) && IsLoadOnDemand)
                RaiseEvent(new LoadonDemandEventArgs(TreeViewAdv.LoadOnDemandEvent, this));
        }

    }
}
