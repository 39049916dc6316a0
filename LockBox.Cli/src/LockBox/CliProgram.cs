/*
 * Blocks on the async CLI runner and returns its exit code.
 */
namespace LockBox;

internal static class CliProgram
{
    public static int Main(string[] args) => CliRunner.RunAsync(args).GetAwaiter().GetResult();
}
