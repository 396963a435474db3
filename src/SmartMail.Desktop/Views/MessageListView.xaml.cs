/*
 * Loads the control's XAML-defined content and marks a list item selected when a mouse button
 * event reaches it.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartMail.Desktop.Views;

public partial class MessageListView : UserControl
{
    public MessageListView()
    {
        InitializeComponent();
    }

    private void OnItemRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem item)
            item.IsSelected = true;
    }
}
