/*
 * Searches the stored mail through ISearchService, each call in its own service scope.
 * InitializeAsync rebuilds the index before searching; Search replaces Results with the hits;
 * OpenResult passes the chosen message id over the weak-reference messenger.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Desktop.Messages;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// Searches subject, sender and text of the stored mail. The index is rebuilt when the window
/// opens; opening a result shows the message in the main window.
/// </summary>
public partial class SearchViewModel(IServiceScopeFactory scopes) : ScopedViewModel(scopes)
{
    public ObservableCollection<SearchResultItem> Results { get; } = [];

    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;

    public async Task InitializeAsync()
    {
        StatusText = "Zoekindex bijwerken…";
        await InScopeAsync(sp => sp.GetRequiredService<ISearchService>().RebuildIndexAsync());
        StatusText = string.Empty;
    }

    [RelayCommand]
    private async Task Search()
    {
        // A blank or whitespace-only query returns early, leaving the previous results and status
        // text in place.
        if (string.IsNullOrWhiteSpace(Query)) return;
        var results = await InScopeAsync(sp => sp.GetRequiredService<ISearchService>().SearchAsync(new MessageSearchQuery(Query)));
        // The old results are cleared only after the search returns, so the list keeps them while
        // it runs.
        Results.Clear();
        foreach (var item in results) Results.Add(item);
        StatusText = $"{results.Count} resultaten";
    }

    [RelayCommand]
    private void OpenResult(SearchResultItem? item)
    {
        // A null item, for example when nothing is selected, sends no message.
        if (item is not null) WeakReferenceMessenger.Default.Send(new OpenMessageByIdMessage(item.MessageId));
    }
}
