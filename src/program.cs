/*
 * Runs the app host with the command-line arguments, giving it a factory that builds the back end.
 */
using Bridge.Kit;

namespace Bridge.Mobile;

internal static class Program
{
    [STAThread]
    static int Main(string[] args) => AppHost.Run(args, () => new BackEnd());
}
