/*
 * Edits the rule list through IMailRuleRepository. The editor fields are copied from a rule when
 * it is selected. Save writes them back to that rule, or adds a new rule with Priority equal to
 * the current count, and then reloads with the saved id selected. Moving swaps the selected id
 * with its neighbour in the shown order and sends the whole id list to ReorderAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Domain.Entities;
using SmartMail.Domain.Interfaces;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// The user's mail rules, in the order MailRuleEngine applies them, with the condition types and
/// actions it knows.
/// </summary>
public partial class MailRulesViewModel(IServiceScopeFactory scopes) : ScopedViewModel(scopes)
{
    public ObservableCollection<MailRule> Rules { get; } = [];
    public IReadOnlyList<string> ConditionTypes { get; } = ["SenderContains", "SubjectContains", "SenderDomain", "BodyContains"];
    public IReadOnlyList<string> Actions { get; } = ["MoveToSpam", "MoveToFolder", "MarkAsRead", "SkipAi"];

    [ObservableProperty] private MailRule? _selectedRule;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _conditionType = "SenderContains";
    [ObservableProperty] private string _conditionValue = string.Empty;
    [ObservableProperty] private string _action = "MoveToSpam";
    [ObservableProperty] private string? _actionValue;
    [ObservableProperty] private bool _isActive = true;

    /// <summary>Keeps the selected rule, or the one with selectId, selected by its id.</summary>
    public async Task LoadAsync(int? selectId = null)
    {
        // Without an explicit id, the current selection's id is remembered first, since clearing
        // the list drops the selection.
        selectId ??= SelectedRule?.Id;
        var rules = await InScopeAsync(sp => sp.GetRequiredService<IMailRuleRepository>().GetAllAsync());
        Rules.Clear();
        foreach (var rule in rules) Rules.Add(rule);
        // When the id is no longer present, the selection becomes null and the editor fields keep
        // their last values.
        SelectedRule = Rules.FirstOrDefault(r => r.Id == selectId);
    }

    partial void OnSelectedRuleChanged(MailRule? value)
    {
        // Clearing the selection leaves the fields alone, so New can set its own defaults after
        // clearing it.
        if (value is null) return;
        (Name, ConditionType, ConditionValue, Action, ActionValue, IsActive) =
            (value.Name, value.ConditionType, value.ConditionValue, value.Action, value.ActionValue, value.IsActive);
    }

    [RelayCommand]
    private void New()
    {
        // The selection is cleared first; otherwise Save would overwrite the previously selected
        // rule.
        SelectedRule = null;
        (Name, ConditionType, ConditionValue, Action, ActionValue, IsActive) = (string.Empty, ConditionTypes[0], string.Empty, Actions[0], null, true);
    }

    /// <summary>Saves the edited rule, or adds it as the last one when none is selected.</summary>
    [RelayCommand]
    private async Task Save()
    {
        // A missing name or condition value makes Save do nothing, without a message.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(ConditionValue)) return;
        var savedId = await InScopeAsync(async sp =>
        {
            var repo = sp.GetRequiredService<IMailRuleRepository>();
            // A new rule's priority is the count of shown rules, so with three rules it gets 3 and
            // comes last. An existing rule is fetched again in this scope rather than editing the
            // bound object.
            var rule = SelectedRule is null ? new MailRule { Priority = Rules.Count } : await repo.GetByIdAsync(SelectedRule.Id);
            (rule.Name, rule.ConditionType, rule.ConditionValue, rule.Action, rule.ActionValue, rule.IsActive) =
                (Name, ConditionType, ConditionValue, Action, ActionValue, IsActive);
            if (SelectedRule is null) await repo.AddAsync(rule);
            else await repo.UpdateAsync(rule);
            // The id is read after AddAsync, so LoadAsync can select the newly added rule.
            return rule.Id;
        });
        await LoadAsync(savedId);
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (SelectedRule is null) return;
        await InScopeAsync(sp => sp.GetRequiredService<IMailRuleRepository>().DeleteAsync(SelectedRule.Id));
        // New runs before the reload, so no deleted id is remembered and the editor shows
        // defaults.
        New();
        await LoadAsync();
    }

    [RelayCommand]
    private Task MoveUp() => MoveAsync(-1);

    [RelayCommand]
    private Task MoveDown() => MoveAsync(1);

    private async Task MoveAsync(int offset)
    {
        if (SelectedRule is null) return;
        var ids = Rules.Select(r => r.Id).ToList();
        var index = ids.IndexOf(SelectedRule.Id);
        var target = index + offset;
        // Moving the top rule up or the bottom rule down does nothing. For example, ids 4, 7, 9
        // with 7 selected and offset -1 become 7, 4, 9.
        if (target < 0 || target >= ids.Count) return;
        (ids[index], ids[target]) = (ids[target], ids[index]);
        await InScopeAsync(sp => sp.GetRequiredService<IMailRuleRepository>().ReorderAsync(ids));
        await LoadAsync();
    }
}
