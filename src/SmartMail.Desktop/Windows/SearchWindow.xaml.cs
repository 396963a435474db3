/*
 * Search window that starts the view model's search when Enter is pressed in the search box, and
 * closes through its close handler.
 */
using System.Windows;
using System.Windows.Input;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Windows;

public partial class SearchWindow : Window
{
    public SearchWindow()
    {
        InitializeComponent();
    }

    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter does nothing if the DataContext is not a SearchViewModel.
            if (DataContext is SearchViewModel viewModel)
            {
                viewModel.SearchCommand.ExecuteAsync(null);
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => this.Close();
}
