using System.Diagnostics;
using System.Text.Json;

namespace SelreTra.Tests;

/// <summary>Runs the built program as a user does, with a home folder of the test's own so the trial runs there.</summary>
public sealed class CliHost : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("selretra-home-").FullName;

    public string Data => Path.Combine(Home, ".config", "SelreTra");

    public Dictionary<string, string> Environment { get; } = new();

    public (int Code, string Out, string Err) Run(params string[] args) => Run(TimeSpan.FromMinutes(2), args);

    public (int Code, string Out, string Err) Run(TimeSpan limit, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SelreTra.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Home;
        // Variables from the machine running the tests would move the data folder away from Home,
        // where Data looks; a test can still set them through Environment.
        start.Environment.Remove("SELRETRA_DATA");
        start.Environment.Remove("XDG_CONFIG_HOME");
        // Applied after the removals, so a test's own SELRETRA_DATA wins.
        foreach (var (name, value) in Environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Both streams are read at once, before waiting: reading one to the end first can stall
        // when the child fills the other pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Kill(true) ends the whole process tree, which closes the pipes so the output read so far
        // can go into the message.
        if (!process.WaitForExit(limit)) { process.Kill(true); throw new TimeoutException(string.Join(" ", args) + "\n" + output.Result + error.Result); }
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Writes a data file whole, as the program saves its files, so a running watch never reads half of it.</summary>
    public void Write(string name, object content)
    {
        Directory.CreateDirectory(Data);
        var path = Path.Combine(Data, name);
        File.WriteAllText(path + ".tmp", content as string ?? JsonSerializer.Serialize(content));
        // The move replaces the file in one step, so a reader sees the old file or the new one.
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public void Dispose()
    {
        // A file still held open leaves the folder behind rather than failing the test.
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
