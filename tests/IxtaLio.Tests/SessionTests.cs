/*
 * Runs a child process through a Bridge helper and checks its JSON request and response lines.
 * Each test sends calls such as connect, status, disconnect and refreshAccounts, then reads fields
 * from the returned results and from event lines the process emits. The session id from connect is
 * passed into later calls. Calls on a session that no longer exists answer alreadyGone rather than
 * an error. Events are awaited only after the call that triggers them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaLio.Tests
{
    public class SessionTests
    {
        [Fact]
        public void ReadyPingAndShutdown()
        {
            // A shutdown answering ok must be followed by the process ending within 15 seconds
            // with exit code 0.
            using var b = new Bridge();
            Assert.True((bool)b.Result("ping")["pong"]);
            Assert.True((bool)b.Result("shutdown")["ok"]);
            Assert.True(b.Process.WaitForExit(15_000));
            Assert.Equal(0, b.Process.ExitCode);
        }

        [Fact]
        public void StdinEofLogsSessionsOutAndExits()
        {
            using var b = new Bridge();
            b.Connect();
            // Closing standard input while a session is still connected must by itself end the
            // process with exit code 0.
            b.Process.StandardInput.Close();
            Assert.True(b.Process.WaitForExit(15_000));
            Assert.Equal(0, b.Process.ExitCode);
        }

        [Fact]
        public void ConnectStatusAndDisconnect()
        {
            using var b = new Bridge();
            var args = JObject.FromObject(Bridge.Login());
            var r = b.Result("connect", args);
            var sid = (string)r["sessionId"];
            Assert.True((bool)r["loggedIn"]);
            // These values come from the sample data: two accounts, the first in USD with a loss
            // limit of 2500.
            Assert.Equal(new[] { "DEMO-1", "DEMO-2" }, r["accounts"].Select(a => (string)a["accountId"]));
            Assert.Equal("USD", (string)r["accounts"][0]["currency"]);
            Assert.Equal("rms=active", (string)r["accounts"][0]["combinedStatus"]);
            Assert.Equal(2500.0, (double)r["accounts"][0]["lossLimit"]);
            // Connect also produces events: a Repository LoginComplete alert, agreements with no
            // unaccepted mandatory ones, and a profile showing one orders session.
            b.Event("alert", d => (string)d["plant"] == "Repository" && (string)d["type"] == "LoginComplete");
            Assert.Equal(0, (int)b.Event("agreements")["unacceptedMandatory"]);
            Assert.Equal(1, (int)b.Event("userProfile")["currentOrdersSessions"]);

            // Status with a sessionId reports that session's plants. Without arguments it lists
            // every session, and Single throws unless there is exactly one.
            var one = b.Result("status", new { sessionId = sid });
            Assert.Equal(new[] { "MD", "TS" }, one["plantsLoggedIn"].Select(p => (string)p));
            Assert.Equal(sid, (string)b.Result("status")["sessions"].Single()["sessionId"]);

            // Disconnect can be called twice: the repeat call reports alreadyGone, and so does
            // status on the removed id.
            Assert.True((bool)b.Result("disconnect", new { sessionId = sid })["ok"]);
            Assert.True((bool)b.Result("disconnect", new { sessionId = sid })["alreadyGone"]);
            Assert.True((bool)b.Result("status", new { sessionId = sid })["alreadyGone"]);
        }

        [Fact]
        public void RefreshAccountsReadsTheDataAfresh()
        {
            // The test works on a temp copy of the sample data so it can edit the file while the
            // process uses it. The environment variable points the process at that copy.
            var path = Path.GetTempFileName();
            File.Copy(Bridge.SampleData, path, true);
            using var b = new Bridge(new Dictionary<string, string> { ["RAPIPLUS_STUB_DATA"] = path });
            var sid = b.Connect();
            var data = JObject.Parse(File.ReadAllText(path));
            // The first user's accounts become three ids, but only DEMO-2 and DEMO-3 are expected
            // back, so DEMO-X must be left out. The before count of 2 still reflects the original
            // data.
            data["users"][0]["accounts"] = new JArray("DEMO-2", "DEMO-3", "DEMO-X");
            File.WriteAllText(path, data.ToString());

            var r = b.Result("refreshAccounts", new { sessionId = sid });
            Assert.True((bool)r["callbackFired"]);
            Assert.Equal(2, (int)r["before"]);
            Assert.Equal(new[] { "DEMO-2", "DEMO-3" }, r["accounts"].Select(a => (string)a["accountId"]));
            // An unknown session id gives alreadyGone rather than an error.
            Assert.True((bool)b.Result("refreshAccounts", new { sessionId = "gone" })["alreadyGone"]);
        }

        [Fact]
        public void SecondLoginOfTheUserInvalidatesTheOlderSession()
        {
            using var b = new Bridge();
            var first = b.Connect();
            var second = b.Connect();
            // Logging in the same user again must emit sessionInvalidated naming the first
            // session, while the second session keeps both plants.
            var lines = b.Line(l => (string)l["event"] == "sessionInvalidated");
            Assert.Equal(first, (string)lines["sessionId"]);
            Assert.Equal(new[] { "MD", "TS" }, b.Result("status", new { sessionId = second })["plantsLoggedIn"].Select(p => (string)p));
        }

        [Fact]
        public void ConnectRefusals()
        {
            using var b = new Bridge();
            // Each refusal comes back as an error message. The final status with an empty session
            // list shows that failed connects leave no session behind.
            Assert.Equal("repository login failed", b.Error("connect", Bridge.Login("demo", "wrong")));
            Assert.Equal("username required", b.Error("connect", new { password = "demo-pass" }));
            Assert.StartsWith("repoCnnctPt is required", b.Error("connect", new { username = "demo", password = "demo-pass", tsCnnctPt = "ts", pnlCnnctPt = "pnl" }));
            var custom = JObject.FromObject(Bridge.Login());
            custom["env"] = "custom";
            custom["dmnSrvrAddr"] = "dmn";
            Assert.StartsWith("env=custom requires", b.Error("connect", custom));
            // This user has one unaccepted mandatory agreement, so connect is refused.
            Assert.StartsWith("1 mandatory agreement(s) unaccepted", b.Error("connect", Bridge.Login("unsigned", "unsigned-pass")));
            Assert.Empty((JArray)b.Result("status")["sessions"]);
        }

        [Fact]
        public void ConnectBranches()
        {
            using var b = new Bridge();
            // pluginMode skips the repository step and warns that the MD proxy is unreachable, so
            // only TS logs in.
            var plugin = b.Connect(new { pluginMode = true });
            b.Event("status", d => (string)d["phase"] == "repository-skipped");
            b.Event("warn", d => ((string)d["message"]).StartsWith("plugin MD proxy not reachable"));
            Assert.Equal(new[] { "TS" }, b.Result("status", new { sessionId = plugin })["plantsLoggedIn"].Select(p => (string)p));

            var noMd = b.Connect(new { disableMd = true });
            Assert.Equal(new[] { "TS" }, b.Result("status", new { sessionId = noMd })["plantsLoggedIn"].Select(p => (string)p));

            // enableHistory adds a history-login status event reporting loggedIn.
            b.Connect(new { enableHistory = true });
            Assert.True((bool)b.Event("status", d => (string)d["phase"] == "history-login")["loggedIn"]);
        }

        [Fact]
        public void BadLinesAreAnsweredAndReadingGoesOn()
        {
            using var b = new Bridge();
            // Malformed JSON is answered with the JSON-RPC parse error -32700 and id 0. An object
            // with an id but no method gets -32600 with id 77 echoed. An unknown method gets -1.
            // The final ping proves the process keeps reading.
            b.Send("{not json");
            var parse = b.Line(l => (int?)l["error"]?["code"] == -32700);
            Assert.Equal(0, (long)parse["id"]);
            b.Send("{\"id\":77}");
            Assert.Equal(77, (long)b.Line(l => (int?)l["error"]?["code"] == -32600)["id"]);
            var unknown = b.Call("nope");
            Assert.Equal(-1, (int)unknown["error"]["code"]);
            Assert.Equal("unknown method: nope", (string)unknown["error"]["message"]);
            Assert.True((bool)b.Result("ping")["pong"]);
        }
    }
}
