/*
 * Supplies the version string written into the status file and into every log line.
 */
namespace TorneVik.NativeAgent
{
    internal static class BuildInfo
    {
        internal const string Version = "2.0.2";
    }
}
