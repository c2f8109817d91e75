/*
 * Entry point for the process. A command-line request is forwarded to a running GUI and its reply
 * is printed to the console; otherwise saved preferences set the UI language and theme, and then
 * the main window runs. The CLI path returns 3 when no GUI can be reached and 2 on argument, I/O
 * or JSON errors.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using PixBatch.Contracts;
using PixBatch.Core;

namespace PixBatch.App;

public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (PixillionCommandLine.IsRequested(args)) return RunCli(args).GetAwaiter().GetResult();
        var preferences = new PreferencesStore().Load();
        UiText.Initialize(preferences.UiLanguage);
        var app = new App();
        // This comes after new App() because Apply writes into Application.Current.Resources,
        // which needs the application instance.
        ThemeManager.Apply(preferences.UiTheme);
        return app.Run(new MainWindow(new MainViewModel()));
    }

    /// <summary>--compat-pixillion: hands the command to the running GUI of these settings and prints its reply.</summary>
    private static async Task<int> RunCli(string[] args)
    {
        // -1 attaches to the parent process's console, so Console output reaches the terminal that
        // ran the command.
        AttachConsole(-1);
        string session = PixillionCommandPipe.GuiSession();
        if (PixillionGuiLease.ActiveOwners(session) == 0)
        {
            Console.Error.WriteLine("No PixBatch GUI is running; start PixBatch before sending CLI commands.");
            return 3;
        }
        try
        {
            var reply = await PixillionCommandPipe.SendAsync(session, args, Environment.CurrentDirectory);
            Console.WriteLine(JsonSerializer.Serialize(reply, new JsonSerializerOptions(Protocol.Json) { WriteIndented = true }));
            if (reply.Error.Length > 0) Console.Error.WriteLine(reply.Error);
            return reply.ExitCode;
        }
        catch (PixillionCliUnavailableException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
