/*
 * Runs a per-user, per-install background agent that launches a PowerShell sync script on a timer,
 * records its status as JSON and keeps a small rotating event log. Main parses the arguments and
 * fixes the install paths. It then derives session-local mutex and event names from the user's SID
 * and a hash of the install directory; the mutex allows one agent per pair, and the two events let
 * later invocations stop or wake it. RunAgent loops through sync, record result, update step and
 * wait. The loop and update steps mutate the single static _state object and flush it with
 * WriteState after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorneVik.NativeAgent
{
    internal static class Program
    {
        /// <summary>
        /// One shared serializer handles the status file, the install file, the update status file
        /// and the log lines. JSON objects come back as Dictionary&lt;string, object&gt;, which
        /// ReadJsonObject and ReadIntervalMinutes cast to.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private const int DefaultIntervalMinutes = 5;
        /// <summary>
        /// Upper bound of one day; both the command line and the install file reject values outside
        /// 1 to 1440. At 1440 the wait in RunAgent is 1440 * 60 * 1000 = 86,400,000 ms, which still
        /// fits an int.
        /// </summary>
        private const int MaximumIntervalMinutes = 1440;
        /// <summary>
        /// Ten minutes (600,000 ms) for a sync run; a run still going after that is killed and
        /// reported as a timeout.
        /// </summary>
        private const int SyncTimeoutMilliseconds = 10 * 60 * 1000;
        /// <summary>
        /// Two minutes for the update check script, with the same kill-and-throw handling.
        /// </summary>
        private const int UpdateCheckTimeoutMilliseconds = 2 * 60 * 1000;
        /// <summary>
        /// Spacing between update checks: 24 hours after a check whose status reported ok, and one
        /// hour after a failed, timed-out or deferred check.
        /// </summary>
        private const int UpdateCheckIntervalHours = 24;
        private const int FailedUpdateRetryHours = 1;
        /// <summary>
        /// Log rotation threshold, 512 * 1024 = 524,288 bytes; with one rotated copy kept, the logs
        /// use roughly twice that at most.
        /// </summary>
        private const long MaximumLogBytes = 512L * 1024L;
        /// <summary>
        /// ConfigurePaths sets these before anything reads them. GetIdentityKey hashes
        /// _installDirectory, so Main must configure the paths before it derives the object names.
        /// </summary>
        private static string _installDirectory;
        private static string _statePath;
        private static string _logPath;
        /// <summary>
        /// The status record for this process, created in RunAgent; WriteState serializes whatever
        /// it holds at that moment.
        /// </summary>
        private static AgentState _state;

        /// <summary>
        /// Returns 2 when the arguments or paths are invalid and 3 when --stop finds no running
        /// agent. It returns 0 after signalling an existing agent, and otherwise the exit code from
        /// RunAgent.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            AgentOptions options;
            try
            {
                options = ParseOptions(args);
                ConfigurePaths(options.InstallDirectory);
            }
            catch
            {
                return 2;
            }

            // Each user and install directory gets its own mutex and events, and the Local\ prefix
            // scopes them to the current logon session.
            string identityKey = GetIdentityKey();
            string mutexName = "Local\\TorneVik.Agent." + identityKey;
            string stopEventName = "Local\\TorneVik.Agent.Stop." + identityKey;
            string wakeEventName = "Local\\TorneVik.Agent.Wake." + identityKey;
            if (options.Command == "stop")
            {
                // Stop sets the event only when the mutex already exists, so a stop with no agent
                // returns 3 instead of setting an event nobody waits on.
                return SignalExistingAgent(mutexName, stopEventName) ? 0 : 3;
            }
            // If an agent is running, sync-now only wakes it. If none is running, execution falls
            // through, and this process takes the mutex and runs a single sync itself.
            if (options.Command == "sync-now" && IsAgentRunning(mutexName))
            {
                using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName))
                {
                    wake.Set();
                }
                return 0;
            }

            bool created;
            // initiallyOwned is granted only when this call creates the mutex, and created reports
            // whether that happened. If another agent won the race after the checks above, this
            // process wakes it and exits with 0.
            using (Mutex mutex = new Mutex(true, mutexName, out created))
            {
                if (!created)
                {
                    using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName))
                    {
                        wake.Set();
                    }
                    return 0;
                }

                try
                {
                    // sync-now reaches this point only when no agent was running, so it behaves
                    // like --once.
                    bool once = options.Command == "once" || options.Command == "sync-now";
                    return RunAgent(options, once, stopEventName, wakeEventName);
                }
                finally
                {
                    // This thread has owned the mutex since creation, so it is released before
                    // disposal. Any release error is ignored because Main is returning.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// Scans the arguments left to right, and a later command flag overrides an earlier one, so
        /// --once --run ends up as run. A value flag given as the last argument fails its own
        /// condition and reaches the final else, which throws like an unknown argument; Main turns
        /// any throw into exit code 2.
        /// </summary>
        private static AgentOptions ParseOptions(string[] args)
        {
            AgentOptions options = new AgentOptions();
            options.InstallDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorneVik");
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i] ?? string.Empty;
                if (arg == "--run") options.Command = "run";
                else if (arg == "--once") options.Command = "once";
                else if (arg == "--stop") options.Command = "stop";
                else if (arg == "--sync-now") options.Command = "sync-now";
                else if (arg == "--install-dir" && i + 1 < args.Length) options.InstallDirectory = args[++i];
                else if (arg == "--interval-minutes" && i + 1 < args.Length)
                {
                    int interval;
                    // Non-numeric text and values outside 1 to 1440 both throw; for example,
                    // --interval-minutes 0 or 1441 ends the program with 2.
                    if (!int.TryParse(args[++i], out interval) || interval < 1 || interval > MaximumIntervalMinutes)
                    {
                        throw new ArgumentException("Invalid interval");
                    }
                    options.IntervalMinutes = interval;
                }
                else throw new ArgumentException("Unknown argument");
            }
            // A relative --install-dir is resolved against the current directory here, before it
            // feeds the paths and the hash key.
            options.InstallDirectory = Path.GetFullPath(options.InstallDirectory);
            return options;
        }

        private static void ConfigurePaths(string installDirectory)
        {
            _installDirectory = Path.GetFullPath(installDirectory);
            _statePath = Path.Combine(_installDirectory, "data", "agent-status.json");
            _logPath = Path.Combine(_installDirectory, "logs", "agent.log");
        }

        private static int RunAgent(
            AgentOptions options,
            bool once,
            string stopEventName,
            string wakeEventName)
        {
            // The new record carries lastSyncAt, lastExitCode, consecutiveFailures, errorCategory
            // and the update fields over from the previous status file, while the process ID and
            // start times are fresh. Null fields become empty strings. A blank updateState becomes
            // not-checked, which keeps the StartsWith call in TryBeginUpdateHandoff on a non-null
            // value.
            DateTime now = DateTime.UtcNow;
            AgentState previous = ReadExistingAgentState();
            _state = new AgentState
            {
                schema = "lorlerio.syncAgentStatus.v1",
                version = BuildInfo.Version,
                state = "starting",
                processId = Process.GetCurrentProcess().Id,
                startedAt = FormatUtc(now),
                updatedAt = FormatUtc(now),
                lastSyncAt = previous != null && previous.lastSyncAt != null ? previous.lastSyncAt : "",
                nextSyncAt = "",
                lastExitCode = previous != null ? previous.lastExitCode : null,
                consecutiveFailures = previous != null ? previous.consecutiveFailures : 0,
                errorCategory = previous != null && previous.errorCategory != null ? previous.errorCategory : "",
                lastUpdateCheckAt = previous != null && previous.lastUpdateCheckAt != null ? previous.lastUpdateCheckAt : "",
                updateState = previous != null && !string.IsNullOrWhiteSpace(previous.updateState) ? previous.updateState : "not-checked",
                availableVersion = previous != null && previous.availableVersion != null ? previous.availableVersion : ""
            };
            WriteState();
            WriteLog("agent.started", 0, "");

            // The command-line interval wins over tornevik.install.json.
            int intervalMinutes = options.IntervalMinutes ?? ReadIntervalMinutes();
            // Both events are auto-reset and named, so a stop or wake set during a sync stays
            // signalled until the WaitAny below consumes it. A stop then takes effect right after
            // the current sync and update step, and a wake causes one immediate extra sync.
            using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, stopEventName))
            using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, wakeEventName))
            {
                while (true)
                {
                    // The syncing state is flushed before the run, so the status file shows a sync
                    // in progress while the script runs.
                    _state.state = "syncing";
                    _state.nextSyncAt = "";
                    _state.updatedAt = FormatUtc(DateTime.UtcNow);
                    WriteState();

                    int exitCode;
                    string category;
                    // A non-zero script exit keeps the script's own code with sync-exit. A missing
                    // runner, credential file or powershell.exe gives 4 with runtime-missing, and
                    // the ten-minute limit gives 124 with sync-timeout. Anything else gives 1 with
                    // agent-error, such as a value rejected by QuoteArgument or a failed start.
                    try
                    {
                        exitCode = RunSyncProcess();
                        category = exitCode == 0 ? "" : "sync-exit";
                    }
                    catch (FileNotFoundException)
                    {
                        exitCode = 4;
                        category = "runtime-missing";
                    }
                    catch (TimeoutException)
                    {
                        exitCode = 124;
                        category = "sync-timeout";
                    }
                    catch
                    {
                        exitCode = 1;
                        category = "agent-error";
                    }

                    DateTime completed = DateTime.UtcNow;
                    _state.lastSyncAt = FormatUtc(completed);
                    _state.lastExitCode = exitCode;
                    _state.errorCategory = category;
                    // Failures count up across cycles and across restarts, and reset on the first
                    // success: fail, fail gives 2, then a success gives 0.
                    _state.consecutiveFailures = exitCode == 0 ? 0 : _state.consecutiveFailures + 1;
                    _state.state = exitCode == 0 ? "idle" : "degraded";
                    // nextSyncAt is an estimate. The wait begins only after the update step, which
                    // can take up to two minutes, and a wake can start the next sync earlier.
                    _state.nextSyncAt = FormatUtc(completed.AddMinutes(intervalMinutes));
                    _state.updatedAt = FormatUtc(completed);
                    WriteState();
                    WriteLog("sync.completed", exitCode, category);

                    // One-shot runs return the sync exit code as the process exit code and never
                    // reach the update check.
                    if (once)
                    {
                        _state.state = "stopped";
                        _state.nextSyncAt = "";
                        _state.updatedAt = FormatUtc(DateTime.UtcNow);
                        WriteState();
                        WriteLog("agent.stopped", exitCode, category);
                        return exitCode;
                    }

                    // Once an installer has been launched, the loop ends with 0. The installer was
                    // given this process ID, and Main releases the mutex on the way out.
                    if (TryBeginUpdateHandoff())
                    {
                        _state.state = "update-handoff";
                        _state.nextSyncAt = "";
                        _state.updatedAt = FormatUtc(DateTime.UtcNow);
                        WriteState();
                        WriteLog("update.handoff", 0, "");
                        return 0;
                    }

                    // WaitAny returns 0 for stop, 1 for wake and WaitHandle.WaitTimeout when the
                    // interval passes. Only stop leaves the loop; the other two results start the
                    // next sync.
                    int signal = WaitHandle.WaitAny(new WaitHandle[] { stop, wake }, intervalMinutes * 60 * 1000);
                    if (signal == 0)
                    {
                        _state.state = "stopped";
                        _state.nextSyncAt = "";
                        _state.updatedAt = FormatUtc(DateTime.UtcNow);
                        WriteState();
                        WriteLog("agent.stopped", 0, "");
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to 5 when the install file is missing, unreadable or not a JSON object, or
        /// lacks intervalMinutes. It also falls back when the value is outside 1 to 1440 or is one
        /// Convert.ToInt32 rejects. Convert.ToInt32 accepts numeric strings and rounds fractions,
        /// so "10" gives 10 and 7.5 gives 8.
        /// </summary>
        private static int ReadIntervalMinutes()
        {
            string installPath = Path.Combine(_installDirectory, "tornevik.install.json");
            if (!File.Exists(installPath)) return DefaultIntervalMinutes;
            try
            {
                var dict = Json.DeserializeObject(File.ReadAllText(installPath, Encoding.UTF8)) as Dictionary<string, object>;
                if (dict == null || !dict.ContainsKey("intervalMinutes")) return DefaultIntervalMinutes;
                int parsed = Convert.ToInt32(dict["intervalMinutes"]);
                return parsed >= 1 && parsed <= MaximumIntervalMinutes ? parsed : DefaultIntervalMinutes;
            }
            catch
            {
                return DefaultIntervalMinutes;
            }
        }

        /// <summary>
        /// Checks the runner, the credential file and powershell.exe before starting, and throws
        /// FileNotFoundException for each one that is absent, which RunAgent maps to exit code 4.
        /// The PowerShell path comes from WINDIR, with C:\Windows as the fallback.
        /// </summary>
        private static int RunSyncProcess()
        {
            string runner = Path.Combine(_installDirectory, "sync-agent", "Run-RemotePush.ps1");
            string credential = Path.Combine(_installDirectory, "data", "sync-credentials.local.json");
            if (!File.Exists(runner)) throw new FileNotFoundException("Sync runner missing");
            if (!File.Exists(credential)) throw new FileNotFoundException("Protected credential missing");
            string windows = Environment.GetEnvironmentVariable("WINDIR");
            string powerShell = Path.Combine(
                string.IsNullOrWhiteSpace(windows) ? "C:\\Windows" : windows,
                "System32",
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");
            if (!File.Exists(powerShell)) throw new FileNotFoundException("Windows PowerShell missing");

            // QuoteArgument wraps every path and throws on embedded quotes or line breaks.
            // -ExecutionPolicy Bypass applies only to this child process, and the script receives
            // the install directory and credential path as named parameters.
            string arguments = string.Join(" ", new[]
            {
                "-NoLogo",
                "-NoProfile",
                "-NonInteractive",
                "-ExecutionPolicy",
                "Bypass",
                "-File",
                QuoteArgument(runner),
                "-ProjectRoot",
                QuoteArgument(_installDirectory),
                "-CredentialPath",
                QuoteArgument(credential),
                "-Quiet"
            });

            // Nothing is redirected and no window is shown; the child runs in the install
            // directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = powerShell,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = _installDirectory
            };
            using (Process process = Process.Start(startInfo))
            {
                if (process == null) throw new InvalidOperationException("Sync process did not start");
                // A script still running after ten minutes is killed, ignoring kill errors. The
                // TimeoutException then tells RunAgent to record exit code 124.
                if (!process.WaitForExit(SyncTimeoutMilliseconds))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Sync timed out");
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns true only after a fresh check reports an update and the installer has been
        /// launched. Every other path records an updateState and returns false, so the loop keeps
        /// running.
        /// </summary>
        private static bool TryBeginUpdateHandoff()
        {
            string updater = Path.Combine(_installDirectory, "deploy", "Update-TorneVik.ps1");
            // Without the updater script, the state reads updater-missing on every cycle and no
            // check is attempted.
            if (!File.Exists(updater))
            {
                _state.updateState = "updater-missing";
                _state.availableVersion = "";
                WriteState();
                return false;
            }

            // A check that timed out, did not start or left no fresh file is timed by
            // lastUpdateCheckAt, as the file still holds the older result.
            DateTime attempted;
            // check-timeout, check-failed and check-deferred start with check-, but checking does
            // not, so a state left at checking by an ended process does not hold back a new check.
            // For example, a check that failed at 10:00 blocks until 11:00. An empty or unparsable
            // lastUpdateCheckAt skips the hold.
            if (_state.updateState.StartsWith("check-", StringComparison.Ordinal)
                && DateTime.TryParse(_state.lastUpdateCheckAt, null, DateTimeStyles.RoundtripKind, out attempted)
                && attempted.ToUniversalTime().AddHours(FailedUpdateRetryHours) > DateTime.UtcNow) return false;
            string statusPath = Path.Combine(_installDirectory, "data", "update-status.json");
            var existing = ReadJsonObject(statusPath);
            // While the last recorded check is still current, its result is only mirrored into the
            // status, so an update shown as available here starts nothing. An install starts only
            // after a fresh check within this same call.
            if (!IsUpdateCheckDue(existing))
            {
                ApplyUpdateStatus(existing);
                return false;
            }

            _state.updateState = "checking";
            _state.updatedAt = FormatUtc(DateTime.UtcNow);
            WriteState();
            WriteLog("update.check-started", 0, "");

            // Captured before the script runs so the result file can be told apart from an older
            // one.
            DateTime checkStarted = DateTime.UtcNow;
            int exitCode;
            try
            {
                exitCode = RunUpdateCheckProcess(updater);
            }
            catch (TimeoutException)
            {
                _state.updateState = "check-timeout";
                _state.lastUpdateCheckAt = FormatUtc(DateTime.UtcNow);
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.check-completed", 124, "update-timeout");
                return false;
            }
            catch
            {
                _state.updateState = "check-failed";
                _state.lastUpdateCheckAt = FormatUtc(DateTime.UtcNow);
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.check-completed", 1, "update-error");
                return false;
            }

            var status = ReadJsonObject(statusPath);
            DateTime statusTime;
            // The file must carry a checkedAt no earlier than two seconds before the check
            // started. A check started at 12:00:10 accepts 12:00:09, but defers on 12:00:07 or on
            // a missing timestamp, and lastUpdateCheckAt then holds off the next attempt for an
            // hour.
            if (!TryReadDateTime(status, "checkedAt", out statusTime) || statusTime < checkStarted.AddSeconds(-2))
            {
                _state.updateState = "check-deferred";
                _state.lastUpdateCheckAt = FormatUtc(DateTime.UtcNow);
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.check-completed", 0, "update-busy");
                return false;
            }
            // The fresh result is mirrored first, and the checks below may override the
            // updateState it chose; an available update with a non-zero exit code becomes
            // check-failed.
            ApplyUpdateStatus(status);

            // Here check-failed keeps lastUpdateCheckAt from the file's checkedAt, so the one-hour
            // hold is timed from that value.
            if (exitCode != 0 || !ReadBoolean(status, "ok"))
            {
                _state.updateState = "check-failed";
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.check-completed", exitCode, "update-exit");
                return false;
            }
            if (!ReadBoolean(status, "updateAvailable"))
            {
                _state.updateState = "current";
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.check-completed", 0, "");
                return false;
            }

            // The installer is started but not awaited. If the start throws, the state reads
            // install-start-failed, the agent keeps syncing, and the next attempt waits until a
            // check is due again.
            try
            {
                StartUpdateInstallWorker(updater);
                _state.updateState = "installing";
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.install-started", 0, "");
                return true;
            }
            catch
            {
                _state.updateState = "install-start-failed";
                _state.updatedAt = FormatUtc(DateTime.UtcNow);
                WriteState();
                WriteLog("update.install-started", 1, "update-error");
                return false;
            }
        }

        /// <summary>
        /// A missing file, a missing checkedAt or an unparsable timestamp makes a check due at
        /// once. Otherwise the gap is 24 hours when ok is true and one hour when it is not. For
        /// example, checkedAt 08:00 with ok true becomes due at 08:00 the next day, and the &lt;=
        /// makes that exact moment due.
        /// </summary>
        private static bool IsUpdateCheckDue(Dictionary<string, object> status)
        {
            if (status == null || !status.ContainsKey("checkedAt")) return true;
            DateTime checkedAt;
            if (!DateTime.TryParse(Convert.ToString(status["checkedAt"]), null,
                    DateTimeStyles.RoundtripKind, out checkedAt)) return true;
            int hours = ReadBoolean(status, "ok") ? UpdateCheckIntervalHours : FailedUpdateRetryHours;
            return checkedAt.ToUniversalTime().AddHours(hours) <= DateTime.UtcNow;
        }

        /// <summary>
        /// Copies checkedAt and latestVersion when present, then picks updateState by testing
        /// updateAvailable first and ok second. So ok false with updateAvailable true still yields
        /// available, and neither flag yields check-failed. A null status changes and writes
        /// nothing.
        /// </summary>
        private static void ApplyUpdateStatus(Dictionary<string, object> status)
        {
            if (status == null) return;
            if (status.ContainsKey("checkedAt")) _state.lastUpdateCheckAt = Convert.ToString(status["checkedAt"]) ?? "";
            if (status.ContainsKey("latestVersion")) _state.availableVersion = Convert.ToString(status["latestVersion"]) ?? "";
            if (ReadBoolean(status, "updateAvailable")) _state.updateState = "available";
            else if (ReadBoolean(status, "ok")) _state.updateState = "current";
            else _state.updateState = "check-failed";
            _state.updatedAt = FormatUtc(DateTime.UtcNow);
            WriteState();
        }

        /// <summary>
        /// Returns null for a missing or unreadable file, for invalid JSON, and for JSON that is
        /// not an object, such as an array, because the as cast fails.
        /// </summary>
        private static Dictionary<string, object> ReadJsonObject(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                return Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes by property name, and the lowercase AgentState properties match the keys
        /// WriteState produces. Any failure yields null, which RunAgent treats like a first start.
        /// </summary>
        private static AgentState ReadExistingAgentState()
        {
            if (!File.Exists(_statePath)) return null;
            try
            {
                return Json.Deserialize<AgentState>(File.ReadAllText(_statePath, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing, null or unconvertible values count as false. Convert.ToBoolean accepts JSON
        /// booleans, the strings true and false in any letter case, and numbers, so 1 reads as true
        /// and "yes" as false.
        /// </summary>
        private static bool ReadBoolean(Dictionary<string, object> values, string name)
        {
            if (values == null || !values.ContainsKey(name) || values[name] == null) return false;
            try { return Convert.ToBoolean(values[name]); } catch { return false; }
        }

        /// <summary>
        /// On failure the result stays DateTime.MinValue. RoundtripKind keeps an offset or Z.
        /// ToUniversalTime treats a timestamp with neither as local time before converting.
        /// </summary>
        private static bool TryReadDateTime(Dictionary<string, object> values, string name, out DateTime result)
        {
            result = DateTime.MinValue;
            if (values == null || !values.ContainsKey(name) || values[name] == null) return false;
            DateTime parsed;
            if (!DateTime.TryParse(Convert.ToString(values[name]), null, DateTimeStyles.RoundtripKind, out parsed)) return false;
            result = parsed.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Runs the updater in check-only mode and returns its exit code. The caller turns the
        /// two-minute TimeoutException and any start failure into check states, including a missing
        /// powershell.exe reported by CreatePowerShellStartInfo.
        /// </summary>
        private static int RunUpdateCheckProcess(string updater)
        {
            string arguments = string.Join(" ", new[]
            {
                "-NoLogo", "-NoProfile", "-NonInteractive",
                "-ExecutionPolicy", "Bypass",
                "-File", QuoteArgument(updater),
                "-CheckOnly", "-Quiet",
                "-InstallDir", QuoteArgument(_installDirectory)
            });
            var startInfo = CreatePowerShellStartInfo(arguments);
            using (Process process = Process.Start(startInfo))
            {
                if (process == null) throw new InvalidOperationException("Update check did not start");
                if (!process.WaitForExit(UpdateCheckTimeoutMilliseconds))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("Update check timed out");
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Launches the updater in install mode and returns without waiting; disposing the Process
        /// object only releases the handle, so the installer keeps running. This process ID goes to
        /// the installer as -WaitForProcessId, and RunAgent returns right after this call, so this
        /// process ends.
        /// </summary>
        private static void StartUpdateInstallWorker(string updater)
        {
            string arguments = string.Join(" ", new[]
            {
                "-NoLogo", "-NoProfile", "-NonInteractive",
                "-ExecutionPolicy", "Bypass",
                "-File", QuoteArgument(updater),
                "-InstallAvailable", "-Quiet",
                "-InstallDir", QuoteArgument(_installDirectory),
                "-WaitForProcessId", Process.GetCurrentProcess().Id.ToString()
            });
            var startInfo = CreatePowerShellStartInfo(arguments);
            using (Process process = Process.Start(startInfo))
            {
                if (process == null) throw new InvalidOperationException("Update installer did not start");
            }
        }

        /// <summary>
        /// Resolves powershell.exe the same way RunSyncProcess does and throws
        /// FileNotFoundException when it is absent. The start info hides the window, redirects
        /// nothing and runs in the install directory.
        /// </summary>
        private static ProcessStartInfo CreatePowerShellStartInfo(string arguments)
        {
            string windows = Environment.GetEnvironmentVariable("WINDIR");
            string powerShell = Path.Combine(
                string.IsNullOrWhiteSpace(windows) ? "C:\\Windows" : windows,
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(powerShell)) throw new FileNotFoundException("Windows PowerShell missing");
            return new ProcessStartInfo
            {
                FileName = powerShell,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = _installDirectory
            };
        }

        /// <summary>
        /// Wraps a value in double quotes for the Arguments string. Empty or whitespace values,
        /// embedded double quotes, and CR or LF are rejected with ArgumentException; an embedded
        /// quote would otherwise end the quoted value early.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("Unsafe process argument");
            }
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Opens the mutex only to test whether it exists and disposes the handle at once. Not
        /// found means no agent, while access denied still proves the mutex exists, so it counts as
        /// running.
        /// </summary>
        private static bool IsAgentRunning(string mutexName)
        {
            try
            {
                using (Mutex.OpenExisting(mutexName))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Sets the named event only when the mutex exists; otherwise it returns false, which Main
        /// maps to 3.
        /// </summary>
        private static bool SignalExistingAgent(string mutexName, string eventName)
        {
            if (!IsAgentRunning(mutexName)) return false;
            using (EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, eventName))
            {
                stop.Set();
            }
            return true;
        }

        /// <summary>
        /// Prefers the user's SID with hyphens turned into underscores, so S-1-5-21-… becomes
        /// S_1_5_21_…. It falls back to the user name with slashes and backslashes replaced,
        /// because a backslash after the Local\ prefix is not allowed in the rest of a kernel
        /// object name. The install hash is appended after a dot.
        /// </summary>
        private static string GetIdentityKey()
        {
            string user;
            try
            {
                WindowsIdentity current = WindowsIdentity.GetCurrent();
                user = current != null && current.User != null
                    ? current.User.Value.Replace("-", "_")
                    : Environment.UserName.Replace("\\", "_").Replace("/", "_");
            }
            catch
            {
                user = Environment.UserName.Replace("\\", "_").Replace("/", "_");
            }
            return user + "." + GetInstallDirectoryKey();
        }

        /// <summary>
        /// Upper-cases the full path before hashing, so paths that differ only in letter case share
        /// a key. It then keeps the first 8 of SHA-256's 32 bytes. BitConverter writes them as
        /// hyphenated hex pairs, and dropping the hyphens leaves 16 uppercase hex characters.
        /// </summary>
        private static string GetInstallDirectoryKey()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_installDirectory.ToUpperInvariant());
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        /// <summary>
        /// Writes the JSON to a .new file and then swaps it in with File.Replace, or with File.Move
        /// on the first write, so a reader sees either the previous file or the complete new one.
        /// Any failure is swallowed, leaving the old file in place and the agent running.
        /// </summary>
        private static void WriteState()
        {
            try
            {
                string directory = Path.GetDirectoryName(_statePath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                string temp = _statePath + ".new";
                File.WriteAllText(temp, Json.Serialize(_state), new UTF8Encoding(false));
                if (File.Exists(_statePath)) File.Replace(temp, _statePath, null);
                else File.Move(temp, _statePath);
            }
            catch
            {
                // Status is diagnostic. The singleton mutex remains the authoritative lock.
            }
        }

        /// <summary>
        /// Appends one JSON object per line. Before appending, a log at or above 524,288 bytes is
        /// moved to agent.log.1, replacing any earlier rotated copy, so only one old file is kept.
        /// Because the size check runs before the write, the live log can end slightly above the
        /// limit. Errors are ignored.
        /// </summary>
        private static void WriteLog(string eventName, int exitCode, string category)
        {
            try
            {
                string directory = Path.GetDirectoryName(_logPath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length >= MaximumLogBytes)
                {
                    string rotated = _logPath + ".1";
                    if (File.Exists(rotated)) File.Delete(rotated);
                    File.Move(_logPath, rotated);
                }
                var payload = new Dictionary<string, object>();
                payload["at"] = FormatUtc(DateTime.UtcNow);
                payload["event"] = eventName;
                payload["version"] = BuildInfo.Version;
                payload["exitCode"] = exitCode;
                payload["category"] = category ?? "";
                File.AppendAllText(_logPath, Json.Serialize(payload) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The round-trip "o" format ends in Z for UTC values, and it is the form that the
        /// DateTime.TryParse calls with RoundtripKind read back.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            return value.ToUniversalTime().ToString("o");
        }
    }
}
