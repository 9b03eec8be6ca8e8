/*
 * Holds the status record that Program writes to agent-status.json and reads back at start-up. The
 * property names are lowercase so they match the JSON keys in both directions, and the timestamps
 * are round-trip UTC strings or empty.
 */
namespace TorneVik.NativeAgent
{
    internal sealed class AgentState
    {
        public string schema { get; set; }
        public string version { get; set; }
        public string state { get; set; }
        public int processId { get; set; }
        public string startedAt { get; set; }
        public string updatedAt { get; set; }
        public string lastSyncAt { get; set; }
        public string nextSyncAt { get; set; }
        public int? lastExitCode { get; set; }
        public int consecutiveFailures { get; set; }
        public string errorCategory { get; set; }
        public string lastUpdateCheckAt { get; set; }
        public string updateState { get; set; }
        public string availableVersion { get; set; }
    }
}
