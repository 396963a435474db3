/*
 * Code-behind for a window that closes itself when the ComposeViewModel set as its DataContext
 * raises CloseRequested.
 */
using System.Windows;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Windows;

public partial class ComposeWindow : Window
{
    public ComposeWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ComposeViewModel vm)
                vm.CloseRequested += (_, _) => Close();
        };
    }
}
