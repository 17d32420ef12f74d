/*
 * Bridges a line-oriented JSON-RPC host to a set of trading sessions over stdin and stdout. Main
 * installs global serializer settings, announces readiness, then reads one request per line and
 * hands each to Dispatch. Dispatch either answers directly or looks up a session by its id in a
 * shared dictionary and forwards the parameters to it. Every reply and every event goes through
 * the same WriteLine, which keeps each JSON object on its own flushed line. Any session still
 * registered when input ends or shutdown is requested is disconnected and disposed by
 * DisconnectAll.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxtaLio
{
    /// <summary>
    /// JSON-RPC 2.0 over NDJSON (newline-delimited JSON) on stdio.
    ///
    /// Protocol shape:
    ///   → request  : { "id": 1, "method": "connect", "params": { ... } }
    ///   ← response : { "id": 1, "result": { ... } }  or  { "id": 1, "error": { "code": -1, "message": "..." } }
    ///   ← event    : { "event": "tick", "data": { ... } }           (no id)
    ///
    /// Every WriteLine is flushed. Never emit non-JSON on stdout — stderr is
    /// reserved for human logs and crash traces only.
    /// </summary>
    public sealed class RpcRequest
    {
        /// <summary>
        /// Defaults to 0 when the request carries no id, so such a request's reply also carries id
        /// 0.
        /// </summary>
        [JsonProperty("id")]     public long Id;
        [JsonProperty("method")] public string Method;
        /// <summary>
        /// Must be a JSON object or absent; an array or scalar here makes deserialization throw,
        /// which Main reports as a parse error.
        /// </summary>
        [JsonProperty("params")] public JObject Params;
    }

    /// <summary>
    /// Reply to one request; Main fills exactly one of Result or Error, and the id is always
    /// written.
    /// </summary>
    public sealed class RpcResponse
    {
        [JsonProperty("id")]     public long Id;
        /// <summary>
        /// Ignoring nulls keeps "result" out of error replies. A successful call whose result is
        /// null emits neither key.
        /// </summary>
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)] public object Result;
        /// <summary>
        /// Ignoring nulls keeps "error" out of successful replies.
        /// </summary>
        [JsonProperty("error",  NullValueHandling = NullValueHandling.Ignore)] public RpcError Error;
    }

    public sealed class RpcError
    {
        [JsonProperty("code")]    public int Code;
        [JsonProperty("message")] public string Message;
    }

    /// <summary>
    /// Shape of an unsolicited message; it has no id, which is how a reader tells it from a reply.
    /// </summary>
    public sealed class RpcEvent
    {
        [JsonProperty("event")] public string Event;
        [JsonProperty("data")]  public object Data;
    }

    /// <summary>
    /// Connect parameters.
    /// </summary>
    public sealed class ConnectParams
    {
        [JsonProperty("username")]    public string Username;
        [JsonProperty("password")]    public string Password;
        [JsonProperty("dmnSrvrAddr")] public string DmnSrvrAddr;
        [JsonProperty("licSrvrAddr")] public string LicSrvrAddr;
        [JsonProperty("locBrokAddr")] public string LocBrokAddr;
        [JsonProperty("loggerAddr")]  public string LoggerAddr;
        [JsonProperty("domainName")]  public string DomainName;
        [JsonProperty("admCnnctPt")]  public string AdmCnnctPt;
        [JsonProperty("repoCnnctPt")] public string RepoCnnctPt;
        [JsonProperty("mdCnnctPt")]   public string MdCnnctPt;
        [JsonProperty("tsCnnctPt")]   public string TsCnnctPt;
        [JsonProperty("pnlCnnctPt")]  public string PnlCnnctPt;
        [JsonProperty("ihCnnctPt")]   public string IhCnnctPt;
        /// <summary>
        /// Used when the host omits "env" or sends no params at all; the bool flags below default
        /// to false the same way.
        /// </summary>
        [JsonProperty("env")]         public string Env = "test";
        [JsonProperty("pluginMode")]  public bool PluginMode;
        [JsonProperty("disableMd")]   public bool DisableMd;
        [JsonProperty("enableHistory")] public bool EnableHistory;
        [JsonProperty("exchange")]    public string Exchange;
        [JsonProperty("symbol")]      public string Symbol;
    }

    /// <summary>
    /// Account summary row returned by refreshAccounts.
    /// </summary>
    public sealed class AccountInfoDto
    {
        [JsonProperty("accountId")]            public string AccountId;
        [JsonProperty("name")]                 public string Name;
        [JsonProperty("fcm")]                  public string Fcm;
        [JsonProperty("ib")]                   public string Ib;
        [JsonProperty("currency")]             public string Currency;
        [JsonProperty("status")]               public string Status;
        [JsonProperty("autoLiquidateStatus")]  public string AutoLiquidateStatus;
        [JsonProperty("combinedStatus")]       public string CombinedStatus;
        /// <summary>
        /// Nullable so a missing figure can be left out of the JSON rather than sent as 0, which is
        /// what the NullValueHandling.Ignore default installed by Main does.
        /// </summary>
        [JsonProperty("lossLimit")]            public double? LossLimit;
        [JsonProperty("buyLimit")]             public double? BuyLimit;
        [JsonProperty("sellLimit")]            public double? SellLimit;
        [JsonProperty("accountBalance")]       public double? AccountBalance;
        [JsonProperty("minAccountBalance")]    public double? MinAccountBalance;
        [JsonProperty("openPnl")]              public double? OpenPnl;
        [JsonProperty("closedPnl")]            public double? ClosedPnl;
    }

    /// <summary>
    /// Ignorable&lt;T&gt; serializer/deserializer. rapiplus ships Ignorable&lt;T&gt; as a struct
    /// with fields `{ Value: T, Use: bool }`. When Use == false, the field is to be
    /// treated as absent. We serialize through as the nested T / null.
    /// </summary>
    public sealed class IgnorableJsonConverter : JsonConverter
    {
        /// <summary>
        /// Matches by name rather than by a fixed type: any generic type whose generic definition's
        /// full name contains "Ignorable" qualifies. A null or non-generic type, such as a plain
        /// int, never matches.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            if (objectType == null) return false;
            if (!objectType.IsGenericType) return false;
            var defType = objectType.GetGenericTypeDefinition();
            return defType.FullName != null && defType.FullName.IndexOf("Ignorable", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Unwraps the value by reflection through its "Use" and "Value" properties and writes only
        /// the inner value. It writes null when the wrapper is null, lacks either property, has Use
        /// set to false, or holds a null value. For example, Use=true with Value=5 writes 5, and
        /// Use=false with Value=5 writes null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) { writer.WriteNull(); return; }
            var t = value.GetType();
            try
            {
                var useProp = t.GetProperty("Use");
                var valProp = t.GetProperty("Value");
                if (useProp == null || valProp == null) { writer.WriteNull(); return; }
                var use = useProp.GetValue(value);
                // Only a bool false suppresses the value; if Use is not a bool, the inner value is
                // still written.
                if (use is bool b && !b) { writer.WriteNull(); return; }
                var inner = valProp.GetValue(value);
                if (inner == null) { writer.WriteNull(); return; }
                serializer.Serialize(writer, inner);
            }
            catch
            {
                // Any reflection or serialization failure becomes a JSON null, so the surrounding
                // reply is still written.
                writer.WriteNull();
            }
        }

        /// <summary>
        /// Returning false means Json.NET never uses this converter when reading, so ReadJson is
        /// not reached during deserialization.
        /// </summary>
        public override bool CanRead { get { return false; } }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Ignorable<T> deserialization not needed (bridge writes only)");
        }

        public override bool CanWrite { get { return true; } }
    }

    /// <summary>
    /// Holds the process-wide session table and the stdio loop; all output, replies and events
    /// alike, is funnelled through WriteLine.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serializes writers so that replies from the main loop and events raised from other call
        /// sites never interleave inside a line.
        /// </summary>
        private static readonly object _stdoutLock = new object();
        /// <summary>
        /// Maps the 8-character ids handed out by connect to live sessions; every read or write of
        /// it happens under _sessionLock.
        /// </summary>
        private static readonly Dictionary<string, RithmicSession> _sessions = new Dictionary<string, RithmicSession>();
        private static readonly object _sessionLock = new object();

        /// <summary>
        /// Serialization happens outside the lock, so only the write and flush are exclusive. The
        /// flush makes each line visible to the host at once instead of waiting in a buffer.
        /// </summary>
        private static void WriteLine(object obj)
        {
            var line = JsonConvert.SerializeObject(obj);
            lock (_stdoutLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static void EmitGlobalEvent(string evt, object data)
        {
            WriteLine(new Dictionary<string, object>
            {
                { "event", evt },
                { "data",  data }
            });
        }

        /// <summary>
        /// Same as a global event but tagged with the owning session's id, so a host running
        /// several sessions can route the data.
        /// </summary>
        private static void EmitSessionEvent(string sessionId, string evt, object data)
        {
            WriteLine(new Dictionary<string, object>
            {
                { "event",     evt       },
                { "sessionId", sessionId },
                { "data",      data      },
            });
        }

        private static void EmitResponse(long id, object result)
        {
            WriteLine(new RpcResponse { Id = id, Result = result });
        }

        private static void EmitError(long id, int code, string message)
        {
            WriteLine(new RpcResponse { Id = id, Error = new RpcError { Code = code, Message = message } });
        }

        /// <summary>
        /// Returns 0 both when stdin reaches end of input and after a shutdown request.
        /// </summary>
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            int pid = Process.GetCurrentProcess().Id;
            Console.Error.WriteLine("[bridge] IxtaLio starting (PID=" + pid + ")");
            // Installed before any serialization, so every JsonConvert call in the process,
            // including the request parsing and WriteLine, uses the Ignorable converter and omits
            // null-valued properties.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new IgnorableJsonConverter() },
                NullValueHandling = NullValueHandling.Ignore,
            };

            // Advertise readiness so the host can sync-wait before first RPC.
            EmitGlobalEvent("ready", new
            {
                version = "0.2.0",
                pid = pid,
                multiInstance = true,
            });

            // The finally below runs on end of input, on shutdown, and if an exception escapes the
            // loop, for example from a failed write.
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // Trimming and skipping empty lines tolerates blank lines and stray whitespace
                    // between requests.
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    RpcRequest req = null;
                    try
                    {
                        req = JsonConvert.DeserializeObject<RpcRequest>(line);
                    }
                    catch (Exception ex)
                    {
                        // The line could not be parsed, so no id is known; the error goes out with
                        // id 0 and the loop carries on with the next line.
                        EmitError(0, -32700, "parse error: " + ex.Message);
                        continue;
                    }
                    // A literal "null" line deserializes to a null request. A missing or empty
                    // method is rejected with the request's id when one was parsed.
                    if (req == null || string.IsNullOrEmpty(req.Method))
                    {
                        EmitError(req != null ? req.Id : 0, -32600, "invalid request");
                        continue;
                    }
                    try
                    {
                        // The reply is written only after Dispatch returns, so each request gets
                        // exactly one response line, either here or in the catch.
                        var result = Dispatch(req);
                        EmitResponse(req.Id, result);
                        // Breaking after the reply has been written guarantees the host receives
                        // the shutdown acknowledgement before the sessions are torn down.
                        if (req.Method == "shutdown") break;
                    }
                    catch (Exception ex)
                    {
                        // Any failure inside a method becomes code -1 with the exception message;
                        // the full trace goes to stderr only, keeping stdout pure JSON.
                        EmitError(req.Id, -1, ex.Message);
                        Console.Error.WriteLine("[bridge] " + req.Method + " failed: " + ex);
                    }
                }
            }
            finally
            {
                // stdin EOF or shutdown: ensure all sessions are fully logged out
                DisconnectAll();
            }
            Console.Error.WriteLine("[bridge] exiting cleanly");
            return 0;
        }

        /// <summary>
        /// Each case reads its own fields from Params, validates the required ones, and returns an
        /// object that Main wraps as the result. Throwing reports an error. Session-bound cases
        /// hold the lock only for the dictionary lookup, and the session method runs outside it.
        /// </summary>
        private static object Dispatch(RpcRequest req)
        {
            switch (req.Method)
            {
                case "ping":
                    {
                        return new { pong = true, ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                    }

                case "connect":
                    {
                        // With no params object at all, a default ConnectParams is used, so Env is
                        // "test" and every flag is false.
                        var payload = req.Params?.ToObject<ConnectParams>() ?? new ConnectParams();
                        // The N format gives 32 hex digits with no hyphens, and the first 8 become
                        // the id, for example "3f2a9c1b". Every id is therefore exactly 8
                        // characters.
                        var generatedId = Guid.NewGuid().ToString("N").Substring(0, 8);
                        // The callback captures the id, so every event this session raises is
                        // tagged with it.
                        var session = new RithmicSession((evt, data) => EmitSessionEvent(generatedId, evt, data));
                        lock (_sessionLock)
                        {
                            // The session is registered before Connect runs, so a status request
                            // can see it while it is still connecting.
                            _sessions[generatedId] = session;
                        }
                        try
                        {
                            var resultObj = session.Connect(payload);
                            // JObject.FromObject throws if the connect result does not serialize
                            // to a JSON object. That lands in the catch below just like a failed
                            // Connect.
                            var jo = JObject.FromObject(resultObj);
                            jo["sessionId"] = generatedId;
                            return jo;
                        }
                        catch
                        {
                            // On any failure the half-built session is unregistered and disposed,
                            // with Dispose errors swallowed. Rethrowing then lets Main send the
                            // original error.
                            lock (_sessionLock) { _sessions.Remove(generatedId); }
                            try { session.Dispose(); } catch { }
                            throw;
                        }
                    }

                case "disconnect":
                    {
                        // A missing or non-string sessionId yields null here and is rejected just
                        // below.
                        var sid = (string)req.Params?["sessionId"];
                        if (string.IsNullOrEmpty(sid))
                            throw new ArgumentException("disconnect requires sessionId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            // Disconnecting an unknown or already removed id succeeds with
                            // alreadyGone, so repeating the call is harmless.
                            if (!_sessions.TryGetValue(sid, out s))
                                return new { ok = true, alreadyGone = true };
                            // The session is removed before Disconnect runs, so no later request
                            // can reach it while it is shutting down.
                            _sessions.Remove(sid);
                        }
                        var r = s.Disconnect();
                        // The Disconnect result is returned even if Dispose throws.
                        try { s.Dispose(); } catch { }
                        return r;
                    }

                case "status":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        if (!string.IsNullOrEmpty(sid))
                        {
                            lock (_sessionLock)
                            {
                                // Status is read while the lock is held, so the session cannot be
                                // removed between lookup and read.
                                if (_sessions.TryGetValue(sid, out var only))
                                {
                                    var jo = JObject.FromObject(only.Status());
                                    jo["sessionId"] = sid;
                                    return jo;
                                }
                                // An unknown id is not an error here; it reports connected=false
                                // so the host can treat the session as gone.
                                return new { connected = false, alreadyGone = true, sessionId = sid };
                            }
                        }
                        // No sessionId → aggregate status across all live sessions
                        lock (_sessionLock)
                        {
                            // Each entry is the session's status with its id added. With no
                            // sessions this yields an empty "sessions" array.
                            var all = _sessions.Select(kv =>
                            {
                                var jo = JObject.FromObject(kv.Value.Status());
                                jo["sessionId"] = kv.Key;
                                return (object)jo;
                            }).ToArray();
                            return new { sessions = all };
                        }
                    }

                case "refreshAccounts":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        RithmicSession s2;
                        lock (_sessionLock)
                        {
                            // A missing id becomes "", which no generated 8-character id can
                            // equal, so the call falls through to the alreadyGone reply. In that
                            // reply the null sessionId is dropped by the null-ignoring settings.
                            if (!_sessions.TryGetValue(sid ?? "", out s2))
                                return new { ok = false, alreadyGone = true, sessionId = sid };
                        }
                        return s2.RefreshAccounts();
                    }

                case "subscribe":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var exchange = (string)req.Params?["exchange"];
                        var symbol = (string)req.Params?["symbol"];
                        // Unlike disconnect and status, an unknown session here is an error rather
                        // than an alreadyGone result.
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("subscribe requires sessionId");
                        if (string.IsNullOrEmpty(exchange) || string.IsNullOrEmpty(symbol))
                            throw new ArgumentException("subscribe requires exchange + symbol");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.Subscribe(exchange, symbol);
                    }

                case "replayBars":
                    {
                        var sid       = (string)req.Params?["sessionId"];
                        var exchange  = (string)req.Params?["exchange"];
                        var symbol    = (string)req.Params?["symbol"];
                        var barType   = (string)req.Params?["type"];
                        // Defaults when the host omits the field: period 15, both ssboe bounds 0.
                        int period    = 15;
                        int startSsboe = 0, endSsboe = 0;
                        // Each numeric field is parsed on its own, and a value that cannot be
                        // converted, such as "abc" or one beyond int range, is silently ignored.
                        // For example "period":"abc" leaves period at 15, while "period":30 sets
                        // it to 30.
                        try { if (req.Params?["period"] != null) period = Convert.ToInt32(req.Params["period"]); } catch { }
                        try { if (req.Params?["startSsboe"] != null) startSsboe = Convert.ToInt32(req.Params["startSsboe"]); } catch { }
                        try { if (req.Params?["endSsboe"] != null) endSsboe = Convert.ToInt32(req.Params["endSsboe"]); } catch { }
                        // The date strings, the bar type and reqId are optional and passed on as
                        // null when absent.
                        var startDate = (string)req.Params?["startDate"];
                        var endDate   = (string)req.Params?["endDate"];
                        var reqId     = (string)req.Params?["reqId"];

                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("replayBars requires sessionId");
                        if (string.IsNullOrEmpty(exchange) || string.IsNullOrEmpty(symbol))
                            throw new ArgumentException("replayBars requires exchange + symbol");

                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.ReplayBars(exchange, symbol, barType, period,
                                            startSsboe, endSsboe,
                                            startDate, endDate,
                                            reqId);
                    }

                case "subscribeExtra":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var exchange = (string)req.Params?["exchange"];
                        var symbol = (string)req.Params?["symbol"];
                        bool settlement = false;
                        bool depth = false;
                        // Absent flags, or values that ToObject<bool> cannot convert, fall back to
                        // false instead of failing the request.
                        try { settlement = req.Params?["settlement"]?.ToObject<bool>() ?? false; } catch { }
                        try { depth = req.Params?["depth"]?.ToObject<bool>() ?? false; } catch { }
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("subscribeExtra requires sessionId");
                        if (string.IsNullOrEmpty(exchange) || string.IsNullOrEmpty(symbol))
                            throw new ArgumentException("subscribeExtra requires exchange + symbol");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.SubscribeExtra(exchange, symbol, settlement, depth);
                    }

                // ── Order entry ────────────────────────────
                case "cancelAllOrders":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("cancelAllOrders requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("cancelAllOrders requires accountId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.CancelAllOrders(accountId);
                    }

                case "exitPosition":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        // Exchange and symbol are passed on as null when omitted, leaving the
                        // session to decide how to treat an account-wide exit.
                        var exchange = (string)req.Params?["exchange"];   // optional
                        var symbol = (string)req.Params?["symbol"];       // optional
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("exitPosition requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("exitPosition requires accountId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.ExitPosition(accountId, exchange, symbol);
                    }

                case "placeOrder":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        var symbol = (string)req.Params?["symbol"];
                        var exchange = (string)req.Params?["exchange"];
                        var buySell = (string)req.Params?["buySell"];
                        var orderType = (string)req.Params?["orderType"];
                        var duration = (string)req.Params?["duration"];
                        var entryType = (string)req.Params?["entryType"];
                        var userMsg = (string)req.Params?["userMsg"];
                        int qty = 0;
                        // A direct integer cast is tried first, with Convert.ToInt32 as the
                        // fallback. If both fail, or qty is absent, qty stays 0.
                        try { qty = (int)(long)req.Params?["qty"]; } catch { try { qty = Convert.ToInt32(req.Params?["qty"]); } catch { } }
                        double? price = null;
                        // Price and trigger price stay null when absent or not convertible to a
                        // double.
                        try { var pTok = req.Params?["price"]; if (pTok != null) price = Convert.ToDouble(pTok); } catch { }
                        double? triggerPrice = null;
                        try { var trTok = req.Params?["triggerPrice"]; if (trTok != null) triggerPrice = Convert.ToDouble(trTok); } catch { }
                        // Only sessionId is checked here; the remaining order fields go to the
                        // session as given, possibly null.
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("placeOrder requires sessionId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.PlaceOrder(accountId, symbol, exchange, buySell, qty, orderType,
                            price, triggerPrice, duration, entryType, userMsg);
                    }

                case "cancelOrder":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        var orderNum = (string)req.Params?["orderNum"];
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("cancelOrder requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("cancelOrder requires accountId");
                        if (string.IsNullOrEmpty(orderNum)) throw new ArgumentException("cancelOrder requires orderNum");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.CancelOrder(accountId, orderNum);
                    }

                case "modifyOrder":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        var orderNum = (string)req.Params?["orderNum"];
                        var orderType = (string)req.Params?["orderType"];
                        var symbol = (string)req.Params?["symbol"];
                        var exchange = (string)req.Params?["exchange"];
                        var buySell = (string)req.Params?["buySell"];
                        var duration = (string)req.Params?["duration"];
                        double? price = null;
                        try { var pTok = req.Params?["price"]; if (pTok != null) price = Convert.ToDouble(pTok); } catch { }
                        double? triggerPrice = null;
                        try { var trTok = req.Params?["triggerPrice"]; if (trTok != null) triggerPrice = Convert.ToDouble(trTok); } catch { }
                        // Nullable, unlike placeOrder's qty, so an absent or unconvertible
                        // quantity reaches the session as null rather than 0.
                        int? qty = null;
                        try { var qTok = req.Params?["qty"]; if (qTok != null) qty = Convert.ToInt32(qTok); } catch { }
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("modifyOrder requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("modifyOrder requires accountId");
                        if (string.IsNullOrEmpty(orderNum)) throw new ArgumentException("modifyOrder requires orderNum");
                        // orderType is required here, while symbol, exchange, buySell, duration
                        // and the prices may be null.
                        if (string.IsNullOrEmpty(orderType)) throw new ArgumentException("modifyOrder requires orderType");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.ModifyOrder(accountId, orderNum, orderType, symbol, exchange, buySell,
                            price, triggerPrice, qty, duration);
                    }

                case "replayOpenOrders":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("replayOpenOrders requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("replayOpenOrders requires accountId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.ReplayOpenOrders(accountId);
                    }

                case "subscribeOrder":
                    {
                        var sid = (string)req.Params?["sessionId"];
                        var accountId = (string)req.Params?["accountId"];
                        if (string.IsNullOrEmpty(sid)) throw new ArgumentException("subscribeOrder requires sessionId");
                        if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("subscribeOrder requires accountId");
                        RithmicSession s;
                        lock (_sessionLock)
                        {
                            if (!_sessions.TryGetValue(sid, out s))
                                throw new InvalidOperationException("session not found: " + sid);
                        }
                        return s.SubscribeOrder(accountId);
                    }

                case "shutdown":
                    {
                        // Nothing is torn down here; Main writes this reply, leaves its loop, and
                        // the finally there disconnects every session.
                        return new { ok = true };
                    }

                default:
                    // Reaches the host as a code -1 error naming the method; the loop keeps
                    // running.
                    throw new InvalidOperationException("unknown method: " + req.Method);
            }
        }

        /// <summary>
        /// Takes a snapshot and empties the table under the lock, then disconnects and disposes
        /// outside it. An exception from one session is swallowed so the rest still get shut down.
        /// </summary>
        private static void DisconnectAll()
        {
            List<RithmicSession> snapshot;
            lock (_sessionLock)
            {
                snapshot = _sessions.Values.ToList();
                _sessions.Clear();
            }
            foreach (var s in snapshot)
            {
                try { s.Disconnect(); } catch { }
                try { s.Dispose(); } catch { }
            }
        }
    }
}
