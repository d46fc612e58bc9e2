/*
 * Starts the launcher in one of four modes chosen by the command line. With exactly two arguments
 * and a recognised flag, it renders the main window to a PNG or runs one of two verification
 * routines, writing any exception text into the directory named by the second argument and exiting
 * with code 1. Otherwise it holds a per-installation named semaphore so only one copy runs, checks
 * for and installs a launcher update behind a progress dialog, and then shows the main window
 * modally. Update returns whether an update was installed and an optional notice, which the main
 * window displays.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Nordenix;

public partial class App
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The second argument is a directory, used both as the game directory and as the place for
        // output files.
        if (e.Args.Length == 2 && e.Args[0] == "--capture-ui")
        {
            try
            {
                Directory.CreateDirectory(e.Args[1]);
                MainWindow preview = new(new Config(), new Preferences {GameDirectory = e.Args[1]}, false);
                MainWindow = preview;
                preview.Show();
                // The half-second delay lets the window lay out, so ActualWidth and ActualHeight
                // are set before capture.
                await Task.Delay(500);
                FrameworkElement root = (FrameworkElement)preview.Content;
                // The size is rounded up at 96 DPI, so a width of 799.5 becomes an 800-pixel
                // bitmap.
                System.Windows.Media.Imaging.RenderTargetBitmap image = new(
                    (int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight), 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                image.Render(root);
                System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using FileStream output = File.Create(Path.Combine(e.Args[1], "nordenix-ui.png"));
                encoder.Save(output);
                Shutdown(0);
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(e.Args[1], "ui-error.txt"), error.ToString());
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--verify-account-game")
        {
            try
            {
                await AccountGameVerification.Run(e.Args[1]);
                Shutdown(0);
            }
            catch (Exception error)
            {
                // The error text is appended, so repeated failed runs build up in one file.
                File.AppendAllText(Path.Combine(e.Args[1], "game-verification.txt"), error + Environment.NewLine);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--verify-install")
        {
            try
            {
                await Verification.Run(e.Args[1]);
                Shutdown(0);
            }
            catch (Exception error)
            {
                File.AppendAllText(Path.Combine(e.Args[1], "verification.txt"), error + Environment.NewLine);
                Shutdown(1);
            }
            return;
        }
        try
        {
            using Semaphore launcherLock = new(
                1, 1, @"Local\Nordenix.Launcher." + LauncherUpdate.InstallationId);
            // The name includes the installation id, so a second copy of the same installation is
            // refused while other installations can run. WaitOne(0) tests the semaphore without
            // blocking.
            if (!launcherLock.WaitOne(0))
            {
                MessageBox.Show("Лаунчер Nordenix уже открыт.");
                Shutdown();
                return;
            }
            Config config = Config.Load();
            bool restartedFromUpdate = e.Args.Contains("--update-restart", StringComparer.Ordinal);
            string? updateNotice = e.Args.Contains("--update-failed", StringComparer.Ordinal)
                ? "Обновление не установилось. Закройте другие окна Nordenix и запустите лаунчер снова."
                : null;
            // Either update flag skips the update check for this start.
            if (!restartedFromUpdate && updateNotice is null)
            {
                if (LauncherUpdate.Installing())
                {
                    MessageBox.Show("Nordenix устанавливает обновление и откроется автоматически.");
                    launcherLock.Release();
                    Shutdown();
                    return;
                }
                (bool installed, updateNotice) = await Update(config);
                if (installed)
                {
                    launcherLock.Release();
                    Shutdown();
                    return;
                }
            }
            MainWindow window = new(config, Preferences.Load(), true);
            MainWindow = window;
            if (updateNotice is not null)
            {
                window.ReportUpdate(updateNotice);
            }
            // ShowDialog blocks until the main window closes; only then is the semaphore released.
            window.ShowDialog();
            launcherLock.Release();
        }
        catch (Exception error)
        {
            MessageBox.Show(Errors.Message(error), "Nordenix");
        }
        // Reached after the window closes or after an error. The explicit call is needed because
        // Update may have switched ShutdownMode to OnExplicitShutdown.
        Shutdown();
    }

    /// <summary>
    /// Returns (false, null) when no update exists, (true, null) after a successful install, and
    /// (false, message) when the check or install fails or is cancelled.
    /// </summary>
    private async Task<(bool Installed, string? Notice)> Update(Config config)
    {
        using CancellationTokenSource check = new(TimeSpan.FromSeconds(4));
        UpdateRelease? release;
        try
        {
            release = await LauncherUpdate.Check(config, check.Token);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException)
        {
            return (false, "Сервис обновлений недоступен. Проверка повторится при следующем запуске.");
        }
        catch (UserError error)
        {
            return (false, error.Message);
        }
        if (release is null)
        {
            return (false, null);
        }
        using CancellationTokenSource installation = new(TimeSpan.FromMinutes(10));
        ProgressBar bar = new()
        {
            Minimum = 0,
            Maximum = 1,
            Height = 8,
            Margin = new Thickness(0, 15, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(199, 154, 87))
        };
        Window dialog = new()
        {
            Title = "Обновление Nordenix",
            Width = 420,
            Height = 136,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(20, 25, 31)),
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Загружаем Nordenix " + release.Version,
                        FontSize = 18,
                        Foreground = Brushes.White
                    },
                    bar
                }
            }
        };
        bool dismissing = false;
        // A user close is cancelled and instead cancels the installation. The dialog stays open
        // until Install returns, and then Install's OperationCanceledException produces the
        // postponed notice.
        dialog.Closing += (_, args) =>
        {
            if (dismissing)
            {
                return;
            }
            args.Cancel = true;
            installation.Cancel();
        };
        // By default WPF exits when its last window closes; this keeps the app alive when the
        // dialog closes before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        dialog.Show();
        try
        {
            await LauncherUpdate.Install(
                config, release, new Progress<double>(value => bar.Value = value), installation.Token);
            return (true, null);
        }
        catch (OperationCanceledException)
        {
            return (false, "Обновление отложено до следующего запуска.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            UserError or HttpRequestException or System.ComponentModel.Win32Exception)
        {
            return (false, "Не удалось установить обновление Nordenix. " + Errors.Message(error));
        }
        finally
        {
            // Setting the flag before Close lets the Closing handler allow this close.
            dismissing = true;
            dialog.Close();
        }
    }
}
