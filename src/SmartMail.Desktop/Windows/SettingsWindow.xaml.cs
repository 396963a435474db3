/*
 * Code-behind for the settings dialog that keeps two password boxes and two radio buttons in step
 * with a SettingsViewModel, since PasswordBox.Password cannot be data-bound. All wiring happens
 * when the DataContext changes: box values are filled from the model first, then handlers copy
 * edits both ways and a vm close request ends the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using SmartMail.Desktop.ViewModels;

namespace SmartMail.Desktop.Windows;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not SettingsViewModel vm) return;

        // Filling the boxes before the PasswordChanged handlers are attached keeps this first fill
        // from writing the same keys back to the model.
        SyncPasswordBoxes(vm);

        OpenAiPasswordBox.PasswordChanged += (_, _) =>
            vm.OpenAiApiKey = OpenAiPasswordBox.Password;

        AnthropicPasswordBox.PasswordChanged += (_, _) =>
            vm.AnthropicApiKey = AnthropicPasswordBox.Password;

        vm.PropertyChanged += (_, args) =>
        {
            // The inequality check breaks the loop: a box edit sets the model key, which raises
            // PropertyChanged with an equal value, so the box is left untouched.
            if (args.PropertyName == nameof(vm.OpenAiApiKey) &&
                OpenAiPasswordBox.Password != vm.OpenAiApiKey)
                OpenAiPasswordBox.Password = vm.OpenAiApiKey;

            if (args.PropertyName == nameof(vm.AnthropicApiKey) &&
                AnthropicPasswordBox.Password != vm.AnthropicApiKey)
                AnthropicPasswordBox.Password = vm.AnthropicApiKey;

            if (args.PropertyName == nameof(vm.PreferredAiProvider))
                UpdateRadioButtons(vm.PreferredAiProvider);
        };

        UpdateRadioButtons(vm.PreferredAiProvider);

        // Saving closes the dialog with a true result, so MainWindow takes over the new settings.
        vm.CloseRequested += (_, _) => DialogResult = true;
    }

    private void SyncPasswordBoxes(SettingsViewModel vm)
    {
        OpenAiPasswordBox.Password = vm.OpenAiApiKey;
        AnthropicPasswordBox.Password = vm.AnthropicApiKey;
    }

    private void UpdateRadioButtons(string preferred)
    {
        // Any value other than these two literals leaves both buttons unchecked.
        RadioOpenAi.IsChecked = preferred == "openai";
        RadioAnthropic.IsChecked = preferred == "anthropic";
    }

    private void RadioOpenAi_Checked(object sender, RoutedEventArgs e)
    {
        // Checking a button in code also fires this handler, which writes back the value it
        // already has.
        if (DataContext is SettingsViewModel vm)
            vm.PreferredAiProvider = "openai";
    }

    private void RadioAnthropic_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.PreferredAiProvider = "anthropic";
    }
}
