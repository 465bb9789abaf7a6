/*
 * Builds the launcher window in code and drives its checks and installs. The left column holds the
 * core visual; the right holds the main panel and the settings panel, which overlap in one grid
 * cell and are toggled by ShowSettings. CheckAsync reads the releases and picks _offered, and the
 * action button then either installs that offer or launches the installed app. Each operation is
 * bracketed by Begin and End, which create and dispose _operation; Refresh uses that field's
 * presence to disable the buttons and show Cancel. Saving the settings stores them and runs the
 * check again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jarvis.Launcher;

/// <summary>
/// The launcher's window, built in code: the installed version, the offered release and one action
/// (install, update or launch) beside the turning core, and a settings panel in the same place.
/// Only one operation runs at a time; its buttons are disabled until it ends.
/// </summary>
internal sealed class MainWindow : Window
{
    private static readonly Brush Backdrop = Frozen(Color.FromRgb(16, 13, 11));
    private static readonly Brush Copper = Frozen(Color.FromRgb(143, 56, 32));
    private static readonly Brush Light = Frozen(Color.FromRgb(244, 186, 141));
    private static readonly Brush Pale = Frozen(Color.FromRgb(235, 222, 210));

    /// <summary>
    /// The store supplies the installed version, the install folder and the previews setting;
    /// Refresh reads these afresh each time.
    /// </summary>
    private readonly InstallationStore _store = new();
    private readonly ReleaseCatalog _catalog = new();
    private readonly InstallerService _installer = new();
    private readonly TextBlock _installed = Text(15, Light);
    private readonly TextBlock _status = Text(15, Pale);
    private readonly TextBlock _release = Text(22, Light);
    private readonly TextBlock _notes = Text(13, Pale);
    private readonly TextBlock _transfer = Text(13, Pale);
    private readonly ProgressBar _progress = new()
    {
        Height = 8, Margin = new Thickness(0, 16, 0, 6), Foreground = Light, Background = Copper,
        BorderThickness = new Thickness(0)
    };
    private readonly Button _action = Action("Запустить");
    private readonly Button _cancel = Action("Отмена");
    private readonly Button _settings = Action("Настройки");
    private readonly TextBox _directory = new() { Margin = new Thickness(0, 8, 0, 16), Padding = new Thickness(6) };
    private readonly CheckBox _previews = new()
    {
        Content = "Показывать предварительные выпуски", Foreground = Pale, Margin = new Thickness(0, 0, 0, 24)
    };
    private readonly StackPanel _main = new();
    private readonly StackPanel _settingsPanel = new();
    /// <summary>
    /// Null while a check runs, after a failed check or when no release fits. The action button and
    /// the release text both depend on it.
    /// </summary>
    private ReleaseInfo? _offered;
    /// <summary>
    /// Not null only between Begin and End, so at most one check or install runs at a time.
    /// </summary>
    private CancellationTokenSource? _operation;

    public MainWindow(bool preview = false)
    {
        Title = "Jarvis Launcher";
        Width = 940;
        Height = 650;
        Background = Backdrop;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _main.Children.Add(Text(30, Light, "Jarvis Assistant"));
        _main.Children.Add(_installed);
        _main.Children.Add(_status);
        _release.Margin = new Thickness(0, 24, 0, 6);
        _main.Children.Add(_release);
        _main.Children.Add(new ScrollViewer
        {
            Content = _notes, Height = 190, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        _main.Children.Add(_progress);
        _main.Children.Add(_transfer);
        _main.Children.Add(Row(_action, _cancel, _settings));

        var save = Action("Сохранить");
        var back = Action("Назад");
        _settingsPanel.Children.Add(Text(30, Light, "Настройки"));
        _settingsPanel.Children.Add(Text(15, Pale, "Папка установки Jarvis"));
        _settingsPanel.Children.Add(_directory);
        _settingsPanel.Children.Add(_previews);
        _settingsPanel.Children.Add(Row(save, back));

        // Both panels sit in the same grid cell, so they overlap and ShowSettings must collapse
        // one of them.
        var panels = new Grid { Margin = new Thickness(24, 48, 48, 32) };
        panels.Children.Add(_main);
        panels.Children.Add(_settingsPanel);
        var layout = new Grid();
        // The first column has a fixed width of 380 for the core visual, which lands in column 0
        // by default; the panels take the rest.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.Children.Add(new CoreVisual(this));
        Grid.SetColumn(panels, 1);
        layout.Children.Add(panels);
        Content = layout;

        _action.Click += async (_, _) =>
        {
            // The choice is made at click time: install when an offer exists and is newer than the
            // installed version or nothing is installed, otherwise launch. With nothing installed
            // and no offer, Refresh has already disabled the button.
            if (_offered is not null && Newer(_store.InstalledVersion)) await InstallAsync(_offered);
            else _store.Launch();
        };
        // The partial download stays on cancel, so a retry resumes it.
        _cancel.Click += (_, _) => _operation?.Cancel();
        _settings.Click += (_, _) => ShowSettings(true);
        back.Click += (_, _) => ShowSettings(false);
        save.Click += async (_, _) =>
        {
            // SetDirectory runs first, so a folder it rejects ends the handler by throwing before
            // the previews choice is saved or the panel closes.
            _store.SetDirectory(_directory.Text);
            _store.SavePreviews(_previews.IsChecked == true);
            ShowSettings(false);
            // A new folder can change the installed version and the previews setting can change
            // the list, so the offer is chosen again.
            await CheckAsync();
        };
        Closed += (_, _) =>
        {
            // Cancelling lets a running download stop before the catalog it may depend on is
            // disposed.
            _operation?.Cancel();
            _catalog.Dispose();
        };
        // A preview only lays out the first state, so nothing goes to the network.
        if (!preview) Loaded += async (_, _) => await CheckAsync();
        // The window opens on the main panel, and Refresh fills it from the store before any check
        // has run.
        ShowSettings(false);
        Refresh();
    }

    /// <summary>
    /// True when the offered release should be installed: nothing is installed yet, or the offered
    /// version is above the installed one.
    /// </summary>
    private bool Newer(Version? installed) => _offered is not null &&
        (installed is null || _offered.Version > installed);

    /// <summary>
    /// The fields are filled from the store only when the panel opens, so edits left by Back are
    /// replaced the next time it is shown.
    /// </summary>
    public void ShowSettings(bool show)
    {
        if (show)
        {
            _directory.Text = _store.DirectoryPath;
            _previews.IsChecked = _store.IncludePreviews;
        }
        _settingsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _main.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The offered release is the newest one, or with nothing installed the newest one with a full
    /// package. A failed check leaves no offer, so launch stays available when Jarvis is installed.
    /// </summary>
    private async Task CheckAsync()
    {
        // The offer is cleared first, so a check that fails leaves none.
        _offered = null;
        var token = Begin("Проверка обновлений…");
        try
        {
            var releases = await _catalog.ReadAsync(_store.IncludePreviews, token);
            var installed = _store.InstalledVersion;
            // With nothing installed, only a release with a full package can be installed, so one
            // that has only an update is skipped. With a version installed, the newest release is
            // taken as it is.
            _offered = installed is null
                ? releases.FirstOrDefault(r => r.HasFullPackage)
                : releases.FirstOrDefault();
            _status.Text = _offered is null ? "Подходящих выпусков пока нет."
                : Newer(installed) ? "Доступна версия " + _offered.Version.ToString(3) + "."
                : "Установлена последняя версия.";
        }
        catch (Exception ex)
        {
            // The token tells a cancelled check apart from a failed one; either way End still
            // runs.
            _status.Text = token.IsCancellationRequested ? "Проверка отменена."
                : "Не удалось проверить обновления. " + ex.Message;
        }
        finally
        {
            End();
        }
    }

    private async Task InstallAsync(ReleaseInfo release)
    {
        var token = Begin("Подготовка установки");
        try
        {
            // Downloads go to a cache folder named by the three-part version, such as "1.2.3".
            var folder = Path.Combine(InstallationStore.CacheDirectory, release.Version.ToString(3));
            // Progress<T> posts its reports to the context it was created on, here the UI thread,
            // so the handlers can set controls directly.
            var package = await _installer.PrepareAsync(release, _store.InstalledVersion is not null, folder,
                new Progress<TransferProgress>(ShowProgress), new Progress<string>(text => _status.Text = text),
                token);
            _status.Text = "Установка Jarvis";
            await _installer.InstallAsync(package, _store.DirectoryPath);
            // The cached download is removed only after the installer succeeds; on failure or
            // cancellation it stays for the next try.
            InstallerService.ClearCompletedDownload(release);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _status.Text = "Загрузка отменена. Повтори, чтобы продолжить с сохранённого места.";
            // The return skips the recheck, and finally still runs End.
            return;
        }
        finally
        {
            End();
        }
        // After an install the installed version has changed, so the offer and the status are
        // worked out again.
        await CheckAsync();
    }

    private CancellationToken Begin(string status)
    {
        // The previous source was disposed and cleared by End, so only one exists at a time.
        _operation = new CancellationTokenSource();
        _status.Text = status;
        Refresh();
        return _operation.Token;
    }

    private void End()
    {
        // The source is disposed and cleared before Refresh, which re-enables the buttons because
        // _operation is null again.
        _operation?.Dispose();
        _operation = null;
        Refresh();
    }

    /// <summary>
    /// Shows the installed version and the offered release, and enables the buttons only while no
    /// operation runs; the cancel button is shown only while one does.
    /// </summary>
    private void Refresh()
    {
        var installed = _store.InstalledVersion;
        _installed.Text = installed is null ? "Jarvis ещё не установлен." : "Установлена версия " + installed + ".";
        _release.Text = _offered is null ? ""
            : "Версия " + _offered.Version.ToString(3) + (_offered.Preview ? " (предварительная)" : "");
        _notes.Text = _offered?.Notes ?? "";
        // The label follows the same test the click handler uses, such as "Обновить" for 1.2.3
        // installed and 1.10.0 offered.
        _action.Content = installed is null ? "Установить" : Newer(installed) ? "Обновить" : "Запустить";
        // The action is available when idle and when there is something to do: launch an installed
        // app or install an offer.
        _action.IsEnabled = _operation is null && (installed is not null || _offered is not null);
        _settings.IsEnabled = _operation is null;
        _cancel.Visibility = _operation is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowProgress(TransferProgress progress)
    {
        // A total of 0 would give the bar a zero maximum, so the maximum is kept at 1 or more.
        _progress.Maximum = Math.Max(1, progress.Total);
        _progress.Value = progress.Bytes;
        // 1048576 is the number of bytes in one MiB, so 5242880 bytes show as "5.0".
        _transfer.Text = $"{progress.Bytes / 1048576.0:0.0} из {progress.Total / 1048576.0:0.0} МБ, "
            + $"{progress.BytesPerSecond / 1048576.0:0.0} МБ/с";
    }

    /// <summary>
    /// Freezing makes the shared static brushes read-only, so every window can use them and they
    /// can be used from any thread.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static TextBlock Text(double size, Brush brush, string text = "") => new()
    {
        Text = text, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    private static Button Action(string text) => new()
    {
        Content = text, MinWidth = 130, Padding = new Thickness(18, 10, 18, 10), Margin = new Thickness(0, 0, 12, 0),
        Background = Copper, Foreground = Pale, BorderThickness = new Thickness(0), FontSize = 15
    };

    private static StackPanel Row(params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }
}
