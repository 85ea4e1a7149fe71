// Stand-in for the Windows host's start of the FireDB app: the console program of the README's start
// command. It starts the app through HostSession and reads the user's commands from standard input.
namespace FireDB.Host;

public static class Program
{
    public static int Main() => HostSession.Run(Console.In, Console.Out);
}
