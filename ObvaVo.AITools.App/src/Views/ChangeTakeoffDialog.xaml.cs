using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.ViewModels;

namespace ObvaVo.AITools.App.Views;

public partial class ChangeTakeoffDialog : AIToolsDialogBase
{
    public ChangeTakeoffDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both trees write the same SelectedNode. A null or non-TakeoffNode selection clears it.
    /// </summary>
    private void OnExistingItemSelectedChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is ChangeTakeoffViewModel vm)
            vm.SelectedNode = e.NewValue as TakeoffNode;
    }

    private void OnTemplateSelectedChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is ChangeTakeoffViewModel vm)
            vm.SelectedNode = e.NewValue as TakeoffNode;
    }

    /// <summary>
    /// This is async void, so any exception must be caught here or it reaches the dispatcher
    /// unhandled.
    /// </summary>
    private async void OnTreeViewItemExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem tvi)
            return;
        // Only handle the TreeViewItem's own Expanded event — not bubbled events from
        // child items. Otherwise expanding an ancestor would also trigger loads for
        // the lazy roots under it.
        if (!ReferenceEquals(e.Source, tvi))
            return;

        if (tvi.DataContext is not TakeoffNode node)
            return;
        if (!node.IsLazyRoot)
            return;

        if (DataContext is not ChangeTakeoffViewModel vm)
            return;

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread.
            await vm.EnsureStorageLoadedAsync(node).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Nothing is rethrown. The node is collapsed again, so expanding it retries the load.
            System.Diagnostics.Debug.WriteLine($"[ChangeTakeoff] OnTreeViewItemExpanded load failed: {ex.Message}");
            tvi.IsExpanded = false;
            DialogHelpers.ShowWarningMessageBox($"The items could not be loaded: {ex.Message}", "Change Takeoff");
        }
    }
}
