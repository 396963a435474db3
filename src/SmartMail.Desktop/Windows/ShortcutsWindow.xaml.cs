/*
 * Builds a fixed list of keyboard shortcuts with Dutch labels and shows it grouped by section. The
 * list only describes the keys for display; nothing here binds them to commands.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace SmartMail.Desktop.Windows;

public partial class ShortcutsWindow : Window
{
    public ShortcutsWindow()
    {
        InitializeComponent();

        var shortcuts = new List<Shortcut>
        {
            new("Algemeen",             "Ctrl+N",         "Nieuw bericht"),
            new("Algemeen",             "Ctrl+F",         "Zoeken"),
            new("Algemeen",             "F5",             "Alle accounts synchroniseren"),
            new("Algemeen",             "Ctrl+,",         "Instellingen openen"),
            new("Algemeen",             "F1",             "Dit sneltoetsenoverzicht"),
            new("Bericht",              "Ctrl+R",         "Beantwoorden"),
            new("Bericht",              "Ctrl+Shift+R",   "Allen beantwoorden"),
            new("Bericht",              "Ctrl+L",         "Doorsturen"),
            new("Bericht",              "Ctrl+E",         "Verplaatsen naar Afgehandeld"),
            new("Bericht",              "Ctrl+J",         "Verplaatsen naar Spam"),
            new("Bericht",              "Ctrl+M",         "Verplaatsen naar map..."),
            new("Bericht",              "Ctrl+U",         "Markeren als ongelezen"),
            new("Opstellen en verzenden","Ctrl+Enter",    "Verzenden (composevenster, antwoordpaneel en conceptpaneel)"),
            new("Opstellen en verzenden","Ctrl+S",        "Concept opslaan (composevenster)"),
            new("Opstellen en verzenden","Esc",           "Dialoogvenster sluiten"),
        };

        // With no sort set, groups appear in order of first occurrence: Algemeen (5 rows), Bericht
        // (7), Opstellen en verzenden (3). The group property is named by string, so renaming
        // Section on the record breaks grouping silently.
        var grouped = new ListCollectionView(shortcuts);
        grouped.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        ShortcutsList.ItemsSource = grouped;
    }

    /// <summary>
    /// Positional record parameters become public properties, which lets the list's item bindings
    /// read Section, Keys and Action.
    /// </summary>
    private record Shortcut(string Section, string Keys, string Action);
}
