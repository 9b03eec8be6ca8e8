/*
 * Carries the parsed command-line choices; a null interval defers to the install file.
 */
namespace TorneVik.NativeAgent
{
    internal sealed class AgentOptions
    {
        internal string Command = "run";
        internal string InstallDirectory;
        internal int? IntervalMinutes;
    }
}
