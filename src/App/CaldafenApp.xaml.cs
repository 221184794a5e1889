using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace MelbeNor.App;

/// <summary>
/// The WPF application. It holds the host's services, which windows and view models reach through
/// <c>Application.Current</c>, and the app-wide resources (CaldafenApp.xaml).
/// </summary>
public partial class CaldafenApp : Application
{
    private readonly IServiceProvider _services;

    internal CaldafenApp(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
    }

    public T GetRequiredService<T>() where T : notnull => _services.GetRequiredService<T>();

    public T? GetService<T>() => _services.GetService<T>();
}
