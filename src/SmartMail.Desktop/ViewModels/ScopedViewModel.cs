using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace SmartMail.Desktop.ViewModels;

/// <summary>
/// Base of the view models that call the services: each action runs in a scope of its own, as
/// MainWindow does, so a database context never outlives one action.
/// </summary>
public abstract class ScopedViewModel(IServiceScopeFactory scopes) : ObservableObject
{
    protected async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = scopes.CreateScope();
        return await action(scope.ServiceProvider);
    }

    protected Task InScopeAsync(Func<IServiceProvider, Task> action)
        => InScopeAsync(async sp => { await action(sp); return true; });

    /// <summary>Runs on the UI thread; messages may arrive from the background work.</summary>
    protected static void OnUiThread(Func<Task> action)
        => System.Windows.Application.Current?.Dispatcher.InvokeAsync(action);
}
