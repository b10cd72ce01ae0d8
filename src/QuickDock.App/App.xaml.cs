/*
 * Runs the app's startup and shutdown. It lets only one instance run: a second launch asks the
 * running one to show itself and then exits. The first instance builds the dependency container
 * and loads the saved theme before any window appears. It keeps the Windows startup setting in
 * sync with the configuration, then shows the dock window. On exit it disposes the container first
 * and the single-instance handle last.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using QuickDock.App.Services;
using QuickDock.App.ViewModels;
using QuickDock.App.Views;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Persistence;
using QuickDock.Infrastructure.Services;

namespace QuickDock.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null in a duplicate instance, because that instance shuts down before the container is
    /// built.
    /// </summary>
    private IServiceProvider? _serviceProvider;
    private SingleInstanceService? _singleInstance;

    /// <summary>
    /// Throws when read before OnStartup has built the container, or in an instance that exited
    /// early.
    /// </summary>
    public IServiceProvider ServiceProvider =>
        _serviceProvider ?? throw new InvalidOperationException("ServiceProvider nao foi inicializado.");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Mantem a aplicacao viva enquanto o Dock estiver oculto. Se a janela fechar
        // como MainWindow normalmente, o Windows encerraria a aplicacao por completo.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _singleInstance = new SingleInstanceService();
        // If another instance is already running, this call blocks until the running one is
        // notified, then releases this instance's handle and shuts down; OnExit then finds nothing
        // left to dispose.
        if (!_singleInstance.CheckIsFirstInstance())
        {
            _singleInstance.NotifyFirstInstanceToShowAsync().GetAwaiter().GetResult();
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        var services = new ServiceCollection();
        // The instance that won the check is registered as is, so consumers share it; the
        // container does not dispose instances handed to it, which is why OnExit disposes it
        // separately.
        services.AddSingleton<ISingleInstanceService>(_singleInstance);
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        // The theme starts before the window is resolved, so the first render already uses the
        // saved appearance.
        StartTheme(_serviceProvider);
        StartWithWindows(_serviceProvider);

        var mainWindow = _serviceProvider.GetRequiredService<DockWindow>();
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private static void StartTheme(IServiceProvider provider)
    {
        var settings = provider.GetRequiredService<ISettingsService>();
        AppearanceSettings appearance;
        try
        {
            // Carrega a configuracao salva antes da primeira aplicacao visual do tema.
            appearance = Task.Run(() => settings.LoadConfigurationAsync()).GetAwaiter().GetResult().Appearance;
        }
        catch
        {
            // Any load failure falls back to the in-memory configuration, so startup continues.
            appearance = settings.CurrentConfiguration.Appearance;
        }

        provider.GetRequiredService<ThemeManager>().Start(appearance);
    }

    private static void StartWithWindows(IServiceProvider provider)
    {
        var settings = provider.GetRequiredService<ISettingsService>();
        var startup = provider.GetRequiredService<IStartupService>();
        ApplyStartup(startup, settings.CurrentConfiguration);
        // Runs again on every settings update, so changes take effect without a restart.
        settings.SettingsUpdated += (_, e) => ApplyStartup(startup, e.Configuration);
    }

    private static void ApplyStartup(IStartupService startup, DockConfiguration configuration)
        => startup.SetStartup(configuration.General.StartWithWindows, configuration.General.StartMinimizedToTray);

    private static void ConfigureServices(IServiceCollection services)
    {
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dataFolder = Path.Combine(localData, "QuickDock", "Data");
        string iconFolder = Path.Combine(localData, "QuickDock", "Icons");
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");

        var repository = new JsonSettingsRepository(dataFolder);
        var iconExtractor = new ShellIconExtractor(iconFolder);
        var launcher = new SystemShortcutLauncher();

        services.AddSingleton<ISettingsRepository>(repository);
        // The same repository object is also registered by its concrete type, so both lookups
        // return one shared instance.
        services.AddSingleton(repository);
        services.AddSingleton<IIconExtractionService>(iconExtractor);
        services.AddSingleton<IShortcutLauncher>(launcher);
        services.AddSingleton<IShortcutResolver, WindowsShortcutResolver>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IShortcutService, ShortcutService>();
        // Built by hand so it receives the exact repository and extractor instances created above.
        services.AddSingleton<IFolderMenuService>(
            new FolderMenuService(repository, iconExtractor));
        services.AddSingleton<ITrayService>(new TrayService(iconPath));
        services.AddSingleton<IHotkeyService, HotkeyService>();
        services.AddSingleton<IDialogService, WpfDialogService>();
        services.AddSingleton<ISystemThemeService, SystemThemeService>();
        services.AddSingleton<IThemeApplier, WpfThemeApplier>();
        services.AddSingleton<ThemeManager>();

        services.AddSingleton<IMonitorService, MonitorService>();
        services.AddSingleton<IStartupService, StartupService>();

        // Transient registration gives a new view model or window on every resolution.
        services.AddTransient<DockViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<DockWindow>();
        services.AddTransient<SettingsWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider also disposes the singletons the container created itself.
        if (_serviceProvider is IDisposable disposable)
        {
            disposable.Dispose();
        }

        _singleInstance?.Dispose();
        _singleInstance = null;

        base.OnExit(e);
    }
}
