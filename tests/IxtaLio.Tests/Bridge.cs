/*
 * Launches the built bridge assembly under dotnet as a child process and drives it one line at a
 * time. Requests go to stdin as JSON. Every stdout line is parsed and appended to a shared list
 * under a lock. Waiting methods block on that list's monitor, which the output handler pulses
 * after each line, and they rescan the whole history, so a line that arrived before the wait began
 * is still found. Call tags each request with a rising id and matches the reply by that id; Result
 * and Error assert success or failure on top of Call. The constructor returns only after a "ready"
 * event, and Dispose asserts that every stdout line parsed as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaLio.Tests
{
    /// <summary>The built bridge as a child process, driven over stdin/stdout like its host does.</summary>
    public sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Resolved against the test assembly's base directory, so it does not depend on the
        /// current working directory.
        /// </summary>
        public static readonly string SampleData = Path.Combine(AppContext.BaseDirectory, "sample-data.json");

        private readonly Process _p;
        /// <summary>
        /// Holds every parsed stdout line in arrival order and is never cleared. It is also the
        /// monitor that the output handler and all waiters lock on.
        /// </summary>
        private readonly List<JObject> _lines = new List<JObject>();
        /// <summary>
        /// Stdout lines that failed to parse; Dispose asserts this is empty, so any stray non-JSON
        /// output fails the test.
        /// </summary>
        private readonly List<string> _notJson = new List<string>();
        /// <summary>
        /// Incremented with Interlocked, so concurrent calls still get distinct ids; the first
        /// request gets id 1.
        /// </summary>
        private long _lastId;

        public Bridge(IDictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "IxtaLio.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // Set before the caller's entries are copied in, so a caller can override the log
            // directory.
            psi.Environment["PTR_BRIDGE_LOG_DIR"] = Path.Combine(Path.GetTempPath(), "ixtalio-tests");
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
            _p = Process.Start(psi);
            _p.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the output stream and is not recorded.
                if (e.Data == null) return;
                lock (_lines)
                {
                    try { _lines.Add(JObject.Parse(e.Data)); } catch (JsonException) { _notJson.Add(e.Data); }
                    // PulseAll rather than Pulse, because several waiters may be blocked with
                    // different predicates, and each must recheck its own.
                    Monitor.PulseAll(_lines);
                }
            };
            // Stderr is read asynchronously and discarded; reading it keeps the child from
            // blocking on a full pipe.
            _p.ErrorDataReceived += (s, e) => { };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
            // Blocks until the child reports ready, or throws TimeoutException after the default
            // 15 seconds.
            Event("ready");
        }

        public Process Process { get { return _p; } }

        public void Send(string line)
        {
            _p.StandardInput.WriteLine(line);
            // Flushing pushes the line to the child at once instead of leaving it in the writer's
            // buffer.
            _p.StandardInput.Flush();
        }

        /// <summary>The first line, after the skipped ones, that matches; waits for it.</summary>
        public JObject Line(Func<JObject, bool> match, int timeoutMs = 15_000, int skip = 0)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lines)
            {
                while (true)
                {
                    // Skip counts only matching lines: skip 1 returns the second line that
                    // satisfies the predicate, however many other lines lie between them.
                    var found = _lines.Where(match).Skip(skip).FirstOrDefault();
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("no matching line; last lines:\n" + string.Join("\n", _lines.TakeLast(15)));
                    // Wait releases the lock while blocked. The remaining time is recomputed on
                    // every loop, so wakeups for unrelated lines never push the deadline back.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>The data of an event, optionally one that the predicate accepts.</summary>
        public JObject Event(string name, Func<JObject, bool> where = null, int timeoutMs = 15_000, int skip = 0)
        {
            // Event lines carry an "event" name and a "data" object; the predicate sees only the
            // data.
            return (JObject)Line(l => (string)l["event"] == name && (where == null || where((JObject)l["data"])), timeoutMs, skip)["data"];
        }

        public List<JObject> Events(string name, Func<JObject, bool> where = null)
        {
            // Takes a snapshot and does not wait, so it returns only the lines received so far.
            lock (_lines) return _lines.Where(l => (string)l["event"] == name).Select(l => (JObject)l["data"]).Where(d => where == null || where(d)).ToList();
        }

        /// <summary>Sends a request and returns its whole response line.</summary>
        public JObject Call(string method, object args = null, int timeoutMs = 60_000)
        {
            long id = Interlocked.Increment(ref _lastId);
            Send(JsonConvert.SerializeObject(new { id, method, @params = args }));
            // Requiring no "event" field keeps an event line that happens to carry an id from
            // being taken as the reply.
            return Line(l => l["event"] == null && (long?)l["id"] == id, timeoutMs);
        }

        public JObject Result(string method, object args = null)
        {
            var r = Call(method, args);
            Assert.True(r["error"] == null, method + " failed: " + r["error"]);
            return (JObject)r["result"];
        }

        public string Error(string method, object args = null)
        {
            var r = Call(method, args);
            Assert.True(r["error"] != null, method + " did not fail: " + r);
            return (string)r["error"]["message"];
        }

        /// <summary>
        /// The same fixed connection points are sent for every user; only the credentials vary.
        /// </summary>
        public static object Login(string user = "demo", string password = "demo-pass")
        {
            return new { username = user, password, repoCnnctPt = "repo", mdCnnctPt = "md", tsCnnctPt = "ts", pnlCnnctPt = "pnl", ihCnnctPt = "ih" };
        }

        /// <summary>Connects with the standard connection points and any extra params; returns the session id.</summary>
        public string Connect(object extra = null, string user = "demo", string password = "demo-pass")
        {
            var args = JObject.FromObject(Login(user, password));
            // Merge adds the extra properties, and a property with the same name replaces the
            // login value.
            if (extra != null) args.Merge(JObject.FromObject(extra));
            return (string)Result("connect", args)["sessionId"];
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Any exception, such as the process exiting
            // in between, is ignored so that disposal always continues.
            try { if (!_p.HasExited) _p.Kill(true); } catch { }
            _p.Dispose();
            // Runs after the process is gone, so a test in a using block also fails if any output
            // line was not JSON.
            Assert.Empty(_notJson);
        }
    }
}
