/*
 * Modal dialog that lists the folders it is given and enables Move only while one is selected;
 * clicking Move or double-clicking an item returns true, with SelectedFolder holding the choice.
 */
using System.Collections.Generic;
using System.Windows;
using SmartMail.Domain.Entities;

namespace SmartMail.Desktop.Windows;

public partial class MoveToFolderDialog : Window
{
    public MailFolder? SelectedFolder => FolderList.SelectedItem as MailFolder;

    public MoveToFolderDialog(IReadOnlyList<MailFolder> folders)
    {
        InitializeComponent();
        FolderList.ItemsSource = folders;
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        MoveButton.IsEnabled = SelectedFolder is not null;
    }

    private void OnMoveClick(object sender, RoutedEventArgs e)
    {
        if (SelectedFolder is null) return;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnDoubleClick(object sender, RoutedEventArgs e)
    {
        // A double-click with nothing selected leaves the dialog open.
        if (SelectedFolder is null) return;
        DialogResult = true;
    }
}
