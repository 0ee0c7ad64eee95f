/*
 * Code-behind for the page list that lets a double-click toggle a page's selection while
 * respecting the view model's selection limit.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ObvaVo.AITools.App.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace ObvaVo.AITools.App.UserControls;

/// <summary>
/// Page selection view for selecting pages to process
/// </summary>
public partial class PageSelectionView : UserControl
{
    private PageSelectionViewModel? ViewModel => DataContext as PageSelectionViewModel;

    public PageSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Deselecting is always allowed; selecting is refused once SelectedCount reaches
    /// MaxSelectionCount, and a limit of 0 means no limit.
    /// </summary>
    private void PagesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var vm = ViewModel;
        if (vm == null) return;

        var selected = PagesList.SelectedItem as PageSelectionItem;
        if (selected == null) return;

        if (selected.IsSelected)
        {
            selected.IsSelected = false;
            return;
        }

        if (vm.MaxSelectionCount > 0 && vm.SelectedCount >= vm.MaxSelectionCount)
            return;

        selected.IsSelected = true;
    }
}
