/*
 * Sets up the desktop application. Initialize registers the Fluent theme, the light and dark
 * palettes and the app-wide styles. OnFrameworkInitializationCompleted then runs startup when a
 * classic desktop lifetime is present. Startup resolves the portable root from the executable
 * folder, takes an exclusive lock file, starts the technical log, loads localization, opens the
 * store and applies the saved appearance before it creates the main window. A failure at any stage
 * is logged, Dispose releases whatever was acquired, and the main window becomes an error dialog
 * keyed by the stage reached. ApplyAppearance can be called again later to retint the accent and
 * switch the theme in place.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;

namespace GaldaVio.Desktop;

internal sealed class GaldaVioApplication(string[] args) : Application, IDisposable
{
    private string[] arguments = args;
    private const string ApplicationIcon = "ApplicationIcon";

    /// <summary>
    /// Held open with FileShare.None for the life of the application and released in Dispose.
    /// </summary>
    private FileStream? instanceLock;
    private GaldaVioStore? store;
    /// <summary>
    /// Set only after the main window is created, so Dispose logs APP_STOP only for a completed
    /// startup and only once.
    /// </summary>
    private bool running;

    private readonly FluentTheme fluent = new();
    /// <summary>
    /// The four accent brushes are shared with the theme dictionaries built in Initialize.
    /// ApplyAppearance retints the UI by changing their Color rather than by replacing resources.
    /// The soft variants keep a fixed opacity per theme.
    /// </summary>
    private readonly SolidColorBrush lightAccentInk = new();
    private readonly SolidColorBrush darkAccentInk = new();
    private readonly SolidColorBrush lightAccentSoft = new() { Opacity = .14 };
    private readonly SolidColorBrush darkAccentSoft = new() { Opacity = .32 };

    public override void Initialize()
    {
        // Both palettes must exist before ApplyAppearance indexes them by theme variant.
        fluent.Palettes.Add(ThemeVariant.Light, new ColorPaletteResources());
        fluent.Palettes.Add(ThemeVariant.Dark, new ColorPaletteResources());
        Styles.Add(fluent);
        Resources.ThemeDictionaries.Add(ThemeVariant.Light, Palette(false, lightAccentInk, lightAccentSoft));
        Resources.ThemeDictionaries.Add(ThemeVariant.Dark, Palette(true, darkAccentInk, darkAccentSoft));
        Resources["ControlCornerRadius"] = new CornerRadius(7);
        Resources["TextControlPlaceholderOpacity"] = 1d;
        // StartInstance fills the icon resource only when the png file exists.
        Styles.Add(new Style(x => x.Is<Window>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Ui.Resource("AppCanvas")),
                new Setter(Window.IconProperty, Ui.Resource(ApplicationIcon))
            }
        });
        Styles.Add(new Style(x => x.OfType<TabStripItem>().Class("ledger-tab").Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Ui.Resource("AppAccentSoft")),
                new Setter(TemplatedControl.ForegroundProperty, Ui.Resource("AppAccentInk"))
            }
        });
        // Every button without the accent class gets the subtle background. The danger style is
        // added after this one, so its setters apply on top for danger buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Not(c => c.Class("accent")))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Ui.Resource("AppSubtle")),
                new Setter(TemplatedControl.BorderBrushProperty, Ui.Resource("AppLine"))
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Ui.Resource("AppNegativeSoft")),
                new Setter(TemplatedControl.BorderBrushProperty, Ui.Resource("AppNegative")),
                new Setter(TemplatedControl.ForegroundProperty, Ui.Resource("AppNegative"))
            }
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("ledger").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness()),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // Targets PART_ContentPresenter inside the item template so that a selected ledger row
        // shows the soft accent.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("ledger").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Ui.Resource("AppAccentSoft")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("positive"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Ui.Resource("AppPositive")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("negative"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Ui.Resource("AppNegative")) }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window; other lifetimes start nothing here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            StartInstance(desktop);

        base.OnFrameworkInitializationCompleted();
    }

    private void StartInstance(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Names the current stage. It is also the localization key for the error text and the
        // stage value in the log, so each step sets it before work that can fail.
        var operation = "StartupError";

        try
        {
            // A missing icon file is not an error; windows then get no icon resource.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "galdavio.png");
            if (File.Exists(iconPath))
                Resources[ApplicationIcon] = new WindowIcon(iconPath);
            operation = "StartupArguments";
            // Any command-line argument aborts startup with the StartupArguments message.
            if (arguments.Length > 0)
                throw new ArgumentException(Localization.Get(operation));

            operation = "StartupPath";
            // The executable must sit in a folder named app. Its parent is the portable root that
            // holds the lock, the logs and the data.
            var appDirectory = new DirectoryInfo(AppContext.BaseDirectory);
            if (appDirectory.Name != "app" || appDirectory.Parent is null)
                throw new InvalidOperationException(Localization.Get(operation));
            var portableRoot = appDirectory.Parent.FullName;

            operation = "StartupLock";
            // While the first instance holds this stream, FileShare.None makes a second instance
            // fail here, and it reports the StartupLock message.
            instanceLock = new FileStream(
                Path.Combine(portableRoot, "instance.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            // The log starts before localization and the database so that failures in either are
            // recorded.
            TechnicalLog.Current = new TechnicalLog(Path.Combine(portableRoot, "logs"), 2621440L);
            TechnicalLog.Current.Info("APP_START", "version=" + Version());
            Localization.Load(portableRoot);

            operation = "StartupDatabase";
            var data = Directory.CreateDirectory(Path.Combine(portableRoot, "data"));
            AppearanceSettings appearance;
            // Database errors are logged as DB_OPEN_ERROR and rethrown to the outer handler, which
            // also logs STARTUP_ERROR.
            try
            {
                store = GaldaVioStore.OpenOrCreate(Path.Combine(data.FullName, "galdavio.sqlite"));
                appearance = store.GetAppearance();
            }
            catch (Exception exception)
            {
                TechnicalLog.Current?.Error("DB_OPEN_ERROR", exception);
                throw;
            }
            // The language is set before the date format because the format setting takes the
            // active language.
            Localization.SetLanguage(appearance.Language);
            Ui.SetDateFormat(appearance.DateFormat, Localization.Language);

            // The remaining steps fall back to the generic startup message.
            operation = "StartupError";
            ApplyAppearance(appearance);
            desktop.MainWindow = new MainWindow(store, this, portableRoot);
            running = true;
        }
        catch (Exception exception)
        {
            // Dispose releases the store and lock taken so far. running is still false, so no
            // APP_STOP entry is written.
            TechnicalLog.Current?.Error("STARTUP_ERROR", exception, "stage=" + operation);
            Console.Error.WriteLine(exception);
            Dispose();

            var message = Ui.Text(Localization.Get(operation), 14, FontWeight.Normal);
            message.TextWrapping = TextWrapping.Wrap;
            // OnExplicitShutdown keeps the app alive with this window as the main window, and the
            // Closed handler ends it with exit code 1.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new Window
            {
                Title = Localization.Get("StartupErrorTitle"),
                Width = 430,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            var close = Ui.DialogButton(Localization.Get("Close"), window.Close, primary: true);
            close.IsCancel = true;
            window.Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 16,
                Children = { message, Ui.DialogFooter(close) }
            };
            window.Closed += (_, _) => desktop.Shutdown(1);
            desktop.MainWindow = window;
        }
    }

    internal static string Version()
    {
        var assembly = typeof(GaldaVioApplication).Assembly;
        // Prefers the informational version, then the assembly version, then the literal unknown.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    public void Dispose()
    {
        // The store is disposed first. The finally block still clears the log and releases the
        // lock if that throws, and because the fields are nulled, a repeated call does nothing
        // further.
        try
        {
            store?.Dispose();
        }
        finally
        {
            if (running) { TechnicalLog.Current?.Info("APP_STOP"); running = false; }
            TechnicalLog.Current = null;
            store = null;
            instanceLock?.Dispose();
            instanceLock = null;
        }
    }

    internal void ApplyAppearance(AppearanceSettings appearance)
    {
        // Unknown or missing accent names fall back to the green set. Each tuple holds the base
        // accent, the light-theme ink and the dark-theme ink.
        var (accent, accentInk, accentSoft) = appearance.Accent switch
        {
            "blue" => ("#365D91", "#284C7B", "#ADCFFF"),
            "purple" => ("#69468B", "#5D397C", "#DCBDF9"),
            "orange" => ("#915021", "#7D4118", "#FFC397"),
            _ => ("#4A6E50", "#355C3C", "#B2DAB7")
        };

        var color = Color.Parse(accent);
        fluent.Palettes[ThemeVariant.Light].Accent = color;
        fluent.Palettes[ThemeVariant.Dark].Accent = color;
        // Both soft brushes take the base accent at their fixed opacity, for example blue #365D91
        // at .14 in the light theme and at .32 in the dark theme.
        lightAccentSoft.Color = darkAccentSoft.Color = color;
        lightAccentInk.Color = Color.Parse(accentInk);
        // The dark-theme ink uses the third, lighter value from the tuple.
        darkAccentInk.Color = Color.Parse(accentSoft);
        // Any other theme value follows the system variant.
        RequestedThemeVariant = appearance.Theme switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    /// <summary>
    /// Builds one theme dictionary from the two passed accent brushes plus fixed brushes whose
    /// color the dark flag picks. For example, AppCanvas is #F3F4EF when dark is false and #191C1B
    /// when it is true.
    /// </summary>
    private static ResourceDictionary Palette(bool dark, IBrush accentInk, IBrush accentSoft)
    {
        var resources = new ResourceDictionary { ["AppAccentInk"] = accentInk, ["AppAccentSoft"] = accentSoft };
        void Brush(string key, string light, string night) =>
            resources[key] = new SolidColorBrush(Color.Parse(dark ? night : light));

        Brush("AppCanvas", "#F3F4EF", "#191C1B");
        Brush("AppSurface", "#FEFEFC", "#232725");
        Brush("AppLine", "#DFE3DB", "#3A423D");
        Brush("AppSubtle", "#EEF1EB", "#2C332F");
        Brush("AppMuted", "#515D55", "#BCC6BE");
        Brush("AppPositive", "#246337", "#A1DCAA");
        Brush("AppNegative", "#A02E2E", "#FFA5A2");
        Brush("AppWaiting", "#785010", "#F2CC82");
        Brush("AppPositiveSoft", "#E2F2E2", "#2A4030");
        Brush("AppNegativeSoft", "#F8E7E5", "#4B2D2D");
        Brush("AppWaitingSoft", "#F8EED7", "#433A26");
        return resources;
    }
}
