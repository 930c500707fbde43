using SelreTra.Automation;
#if WINDOWS
using System.IO;
using System.IO.Pipes;
using System.Windows;
using Microsoft.Win32;
using SelreTra.Views;
#endif

namespace SelreTra;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Cli.IsCommand(args)) return Cli.Run(args);
#if WINDOWS
        return RunWindow(args);
#else
        Console.Error.WriteLine(Cli.Usage);
        return 2;
#endif
    }
#if WINDOWS

    private const string LinkPrefix = "selretra:activate?key=";
    private static readonly string PipeName = "SelreTra-" + Environment.UserName;

    /// <summary>One window program per user: a second start hands its arguments to the first and ends.</summary>
    private static int RunWindow(string[] args)
    {
        using var single = new Mutex(true, "Local\\SelreTra-Window", out var first);
        if (!first)
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            writer.Write(string.Join("\n", args));
            return 0;
        }

        RegisterLinkScheme();
        var app = new Application();
        var window = new MainWindow();
        window.Loaded += (_, _) =>
        {
            _ = ListenAsync(window);
            HandleArguments(window, args);
        };
        return app.Run(window);
    }

    /// <summary>Takes the arguments of later starts, on the UI thread.</summary>
    private static async Task ListenAsync(MainWindow window)
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            using var reader = new StreamReader(pipe);
            var args = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            window.BringToFront();
            HandleArguments(window, args);
        }
    }

    private static void HandleArguments(MainWindow window, string[] args)
    {
        if (args.FirstOrDefault(a => a.StartsWith(LinkPrefix, StringComparison.OrdinalIgnoreCase)) is { } link)
            window.ActivateFromLink(Uri.UnescapeDataString(link[LinkPrefix.Length..]));
    }

    /// <summary>selretra: links open this program, for the current user, so a browser can hand an activation link over.</summary>
    private static void RegisterLinkScheme()
    {
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\selretra");
            scheme.SetValue("", "URL:SelreTra");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Links then don't reach the program; everything else works.
        }
    }
#endif
}
