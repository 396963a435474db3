/*
 * Lists the style profile files with their versions and lets the user edit one. Choosing a file
 * selects its last version, which fills Content. Save stores Content with a reason and reloads,
 * and the new version comes in through the same chain.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Entities;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The style profile files and their versions; a file is edited and saved with a reason, which
/// keeps the text it replaces in the history.
/// </summary>
public partial class StyleProfileViewModel(IServiceScopeFactory scopes) : ScopedViewModel(scopes)
{
    public ObservableCollection<StyleProfileFile> Files { get; } = [];

    [ObservableProperty] private StyleProfileFile? _selectedFile;
    [ObservableProperty] private StyleProfileVersion? _selectedVersion;
    [ObservableProperty] private string _content = string.Empty;
    [ObservableProperty] private string _changeReason = string.Empty;

    public async Task LoadAsync()
    {
        // The selection is kept by file name across the reload and falls back to the first file.
        var selected = SelectedFile?.FileName;
        var files = await InScopeAsync(sp => sp.GetRequiredService<IStyleProfileStore>().GetAllFilesWithVersionsAsync());
        Files.Clear();
        foreach (var file in files) Files.Add(file);
        SelectedFile = Files.FirstOrDefault(f => f.FileName == selected) ?? Files.FirstOrDefault();
    }

    /// <summary>
    /// The last entry of Versions is the one shown.
    /// </summary>
    partial void OnSelectedFileChanged(StyleProfileFile? value) => SelectedVersion = value?.Versions.LastOrDefault();

    partial void OnSelectedVersionChanged(StyleProfileVersion? value) => Content = value?.Content ?? string.Empty;

    [RelayCommand]
    private async Task Save()
    {
        if (SelectedFile is null) return;
        // A blank reason is replaced by a fixed default text.
        var reason = string.IsNullOrWhiteSpace(ChangeReason) ? "Handmatig aangepast" : ChangeReason;
        await InScopeAsync(sp => sp.GetRequiredService<IStyleProfileStore>().SaveFileAsync(SelectedFile.FileName, Content, reason));
        ChangeReason = string.Empty;
        await LoadAsync();
    }
}
