using SelreTra.Automation;

namespace SelreTra;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (Cli.IsCommand(args)) return Cli.Run(args);
#if WINDOWS
        return 0;
#else
        Console.Error.WriteLine(Cli.Usage);
        return 2;
#endif
    }
}
