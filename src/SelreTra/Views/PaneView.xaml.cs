/*
 * Wires a file list's input to the PaneViewModel in its DataContext. Enter in the path box, Up, a
 * double-click or Enter on an entry, header clicks and the toolbar buttons each call one view
 * model method. Commands that act on the selection ignore the parent entry and do nothing when
 * nothing else is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelreTra.Models;
using SelreTra.ViewModels;

namespace SelreTra.Views;

/// <summary>One side of a tab: the local computer or the server, over a <see cref="PaneViewModel"/>.</summary>
public partial class PaneView : UserControl
{
    public PaneView() => InitializeComponent();

    private PaneViewModel Pane => (PaneViewModel)DataContext;

    /// <summary>
    /// The parent entry is left out, so it can never be transferred, renamed or deleted.
    /// </summary>
    private List<FileEntry> Selected => List.SelectedItems.Cast<FileEntry>().Where(e => !e.IsParent).ToList();

    private async void Path_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await Pane.NavigateAsync(Pane.PathInput);
    }

    private async void Up_Click(object sender, RoutedEventArgs e) => await Pane.GoUpAsync();

    private async void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The row comes from the clicked element's DataContext, so a click on empty space opens
        // nothing.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is FileEntry entry) await Pane.OpenAsync(entry);
    }

    private async void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && List.SelectedItem is FileEntry entry)
        {
            e.Handled = true;
            await Pane.OpenAsync(entry);
        }
    }

    private void Header_Click(object sender, RoutedEventArgs e)
    {
        // Sorting is keyed on the column's header text, and headers that are not strings are
        // ignored.
        if (e.OriginalSource is GridViewColumnHeader { Column.Header: string column }) Pane.SortBy(column);
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { Count: > 0 } entries) await Pane.TransferAsync(entries);
    }

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Dialogs.Prompt("New folder", "Name of the new folder:", "", isSecret: false)?.Trim() is { Length: > 0 } name)
            await Pane.CreateDirectoryAsync(name);
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        // Rename needs exactly one selected item other than the parent.
        if (Selected is not [var entry]) return;
        // A blank or unchanged name is ignored.
        if (Dialogs.Prompt("Rename", $"New name for {entry.Name}:", entry.Name, isSecret: false)?.Trim() is { Length: > 0 } name && name != entry.Name)
            await Pane.RenameAsync(entry, name);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var entries = Selected;
        if (entries.Count == 0) return;
        var what = entries.Count == 1 ? $"\"{entries[0].Name}\"" : $"these {entries.Count} items";
        // When folders are selected, the question warns that their contents go too, for example
        // "Delete these 3 items and everything in them?".
        if (Dialogs.Confirm($"Delete {what}{(entries.Any(x => x.IsDirectory) ? " and everything in them" : "")}?", "Delete"))
            await Pane.DeleteAsync(entries);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Pane.RefreshAsync();
}
