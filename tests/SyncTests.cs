using System;
using Xunit;

namespace TorneVik.NativeAgent.Tests
{
    public class SyncTests
    {
        private const string Credential = "data/sync-credentials.local.json";

        [Fact]
        public void OnceSyncsThroughTheRunnerAndStops()
        {
            var agent = new Agent().With("sync-agent/Run-RemotePush.ps1").Write(Credential, "{\"token\":\"t\"}");

            Assert.Equal(0, agent.Run("--once"));
            var status = agent.Status();
            Assert.Equal("stopped", status["state"]);
            // JavaScriptSerializer returns small JSON integers as int, so they compare equal to
            // int literals here.
            Assert.Equal(0, status["lastExitCode"]);
            Assert.Equal(new[] { 1, 1, 1 },
                new[] { agent.Count("agent.started"), agent.Count("sync.completed"), agent.Count("agent.stopped") });
        }

        [Fact]
        public void FailedSyncsKeepTheRunnersCodeAndCountUpAcrossRuns()
        {
            var agent = new Agent().With("sync-agent/Run-RemotePush.ps1").Write(Credential, "not json");

            Assert.Equal(1, agent.Run("--once"));
            // The second run on the same folder brings the count to 2, so the failure count
            // survives between Main calls.
            Assert.Equal(1, agent.Run("--once"));
            var status = agent.Status();
            Assert.Equal("sync-exit", status["errorCategory"]);
            Assert.Equal(2, status["consecutiveFailures"]);
        }

        [Fact]
        public void MissingRunnerIsRuntimeMissing()
        {
            var agent = new Agent().Write(Credential, "{}");

            // No runner script is copied here, which gives exit code 4.
            Assert.Equal(4, agent.Run("--once"));
            Assert.Equal("runtime-missing", agent.Status()["errorCategory"]);
        }

        [Fact]
        public void LoopWaitsTheIntervalWakesAndStops()
        {
            var agent = new Agent().With("sync-agent/Run-RemotePush.ps1").Write(Credential, "{}")
                .Write("tornevik.install.json", "{\"intervalMinutes\":30}");
            Func<int> run = agent.Start("--run");

            agent.WaitFor("sync.completed", 1);
            var status = agent.Status();
            Assert.Equal("idle", status["state"]);
            // With intervalMinutes 30, a sync at 10:00 must show a nextSyncAt of 10:30.
            Assert.Equal(DateTime.Parse((string)status["lastSyncAt"]).AddMinutes(30),
                DateTime.Parse((string)status["nextSyncAt"]));

            Assert.Equal(0, agent.Run("--sync-now"));
            agent.WaitFor("sync.completed", 2);
            // A second --run returns 0 instead of blocking, and the running loop syncs a third
            // time.
            Assert.Equal(0, agent.Run("--run"));
            agent.WaitFor("sync.completed", 3);

            Assert.Equal(0, agent.Run("--stop"));
            Assert.Equal(0, run());
            status = agent.Status();
            Assert.Equal("stopped", status["state"]);
            Assert.Equal("updater-missing", status["updateState"]);
            // Once the loop has stopped, another --stop returns 3.
            Assert.Equal(3, agent.Run("--stop"));
        }
    }
}
