using System;
using Xunit;

namespace TorneVik.NativeAgent.Tests
{
    public class UpdateTests
    {
        private static Agent Install(string releaseVersion)
        {
            return new Agent().With("sync-agent/Run-RemotePush.ps1").With("deploy/Update-TorneVik.ps1")
                .Write("data/sync-credentials.local.json", "{}")
                .Write("deploy/latest-release.json", "{\"version\":\"" + releaseVersion + "\"}");
        }

        [Fact]
        public void NewerVersionHandsOverToTheUpdater()
        {
            // With release 9.1.0, the --run call returns by itself after handing off, so no thread
            // or --stop is needed.
            var agent = Install("9.1.0");

            Assert.Equal(0, agent.Run("--run"));
            var status = agent.Status();
            Assert.Equal("update-handoff", status["state"]);
            Assert.Equal("installing", status["updateState"]);
            Assert.Equal("9.1.0", status["availableVersion"]);
        }

        [Fact]
        public void SameVersionIsCurrentAndKeepsRunning()
        {
            var agent = Install("2.0.2");
            // Here the loop keeps running after the check, so it runs on a thread and has to be
            // stopped explicitly.
            Func<int> run = agent.Start("--run");

            agent.WaitFor("update.check-completed", 1);
            Assert.Equal("current", agent.Status()["updateState"]);
            Assert.Equal(0, agent.Run("--stop"));
            Assert.Equal(0, run());
        }

        [Fact]
        public void RecentCheckIsReusedWithoutRunningTheUpdater()
        {
            // A check saved an hour ago is reused: no check starts, and availableVersion is 2.0.1
            // from that file rather than 9.1.0 from the release file.
            var agent = Install("9.1.0").Write("data/update-status.json",
                "{\"checkedAt\":\"" + DateTime.UtcNow.AddHours(-1).ToString("o") +
                "\",\"ok\":true,\"updateAvailable\":false,\"latestVersion\":\"2.0.1\"}");
            Func<int> run = agent.Start("--run");

            agent.WaitFor("sync.completed", 1);
            Assert.Equal(0, agent.Run("--stop"));
            Assert.Equal(0, run());
            var status = agent.Status();
            Assert.Equal(0, agent.Count("update.check-started"));
            Assert.Equal("current", status["updateState"]);
            Assert.Equal("2.0.1", status["availableVersion"]);
        }
    }
}
