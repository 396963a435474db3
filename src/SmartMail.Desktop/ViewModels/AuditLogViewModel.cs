/*
 * Fills Entries from IAuditLogger: LoadAsync shows the recent entries, and Search shows those that
 * match the actor, the action text and the date range. Both replace the contents of the same
 * collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Domain;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>The audit log: the recent entries, or those that match actor, action and dates.</summary>
public partial class AuditLogViewModel(IServiceScopeFactory scopes) : ScopedViewModel(scopes)
{
    public ObservableCollection<AuditLogEntry> Entries { get; } = [];
    /// <summary>
    /// The empty first choice lets the actor filter be cleared; the other choices are the
    /// AuditActor names.
    /// </summary>
    public IReadOnlyList<string> Actors { get; } = ["", .. Enum.GetNames<AuditActor>()];

    [ObservableProperty] private string _actor = string.Empty;
    [ObservableProperty] private string _actionFilter = string.Empty;
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;

    public async Task LoadAsync() => Show(await InScopeAsync(sp => sp.GetRequiredService<IAuditLogger>().GetRecentAsync()));

    [RelayCommand]
    private async Task Search()
        => Show(await InScopeAsync(sp => sp.GetRequiredService<IAuditLogger>().SearchAsync(
            Actor, ActionFilter, From?.ToUniversalTime(), To?.AddDays(1).ToUniversalTime())));

    /// <summary>
    /// The collection instance is kept and only cleared and refilled, so bindings to Entries stay
    /// attached.
    /// </summary>
    private void Show(IReadOnlyList<AuditLogEntry> entries)
    {
        Entries.Clear();
        foreach (var entry in entries) Entries.Add(entry);
    }
}
