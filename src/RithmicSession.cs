/*
 * Wraps one RAPI REngine session for a host that receives every result as an event through the
 * EventEmitter delegate, as a kind string plus an anonymous payload. Connect checks the
 * parameters, logs into the repository to check agreements (skipped in plug-in mode), then logs
 * into the market data, trading, PnL and optional history plants, polling flags that the RCb
 * callback object sets from alerts. After login it subscribes every cached account and starts
 * background timers. These are a 5 s PnL sweep, an optional fast refresh for active accounts, a 60
 * s stats dump and a 60 s execution re-pull. The order, subscription and replay methods all need a
 * live engine and resolve accounts from the map RCb rebuilds on each AccountList callback. RCb
 * also holds the shared login flags, trade routes, depth books and fee totals that the timer
 * threads read.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using com.omnesys.rapi;

namespace IxtaLio
{
    /// <summary>
    /// Long-lived REngine wrapper. Created on `connect`, torn down on `disconnect`.
    /// </summary>
    public sealed class RithmicSession : IDisposable
    {
        // Hard-coded UAT defaults.
        private const string UAT_DOMAIN = "rithmic_uat_dmz_domain";
        /// <summary>
        /// Each of these server strings is a list of host:port entries separated by '~'. They go
        /// unchanged into REngineParams whenever Env is not "custom".
        /// </summary>
        private const string UAT_DMN_SRVR = "rituz00100.00.rithmic.com:65000~rituz00100.00.rithmic.net:65000~rituz00100.00.theomne.net:65000~rituz00100.00.theomne.com:65000";
        private const string UAT_LIC_SRVR = "rituz00100.00.rithmic.com:56000~rituz00100.00.rithmic.net:56000~rituz00100.00.theomne.net:56000~rituz00100.00.theomne.com:56000";
        private const string UAT_LOC_BROK = "rituz00100.00.rithmic.com:64100";
        private const string UAT_LOGGER = "rituz00100.00.rithmic.com:45454~rituz00100.00.rithmic.net:45454~rituz00100.00.theomne.com:45454~rituz00100.00.theomne.net:45454";

        // Default Admin Connection point.
        private const string DEFAULT_ADM_CNNCT_PT = "dd_admin_sslc";

        // Plug-in mode targets — endpoint for the local proxy that
        // R|Trader Pro exposes when RAPI+ plug-ins are enabled in its settings.
        private const string PLUGIN_RAPI_MD_ENCODING = "4";
        /// <summary>
        /// Connect writes both encodings into the RAPI_MD_ENCODING and RAPI_IH_ENCODING environment
        /// variables, only in plug-in mode and before the REngine is created.
        /// </summary>
        private const string PLUGIN_RAPI_IH_ENCODING = "4";
        /// <summary>
        /// Loopback targets that replace the MD and history connection points in plug-in mode.
        /// Connect probes the MD one with a 700 ms TCP connect and drops market data for the
        /// session when nothing answers.
        /// </summary>
        private const string PLUGIN_MD_ENDPOINT = "127.0.0.1:3010";
        private const string PLUGIN_IH_ENDPOINT = "127.0.0.1:3012";

        /// <summary>
        /// Host sink taking an event kind such as "status", "warn", "debug" or "pnl" and a payload.
        /// The constructor requires it to be non-null, and it is shared with AdmCb and RCb, which
        /// call it from RAPI callback threads.
        /// </summary>
        private readonly EventEmitter _emit;
        /// <summary>
        /// Set by Connect inside _lock and cleared by Disconnect. Public methods treat null as "not
        /// connected", and the timer callbacks take a snapshot of it under _lock before using it.
        /// </summary>
        private REngine _engine;
        private AdmCb _adm;
        private RCb _rc;
        /// <summary>
        /// Makes Dispose call Disconnect at most once.
        /// </summary>
        private bool _disposed;

        // Periodic PnL refresh — every 5s re-pulls RAPI's per-account PnL
        // state via replayPnl so the cache stays current between exchange updates.
        private System.Threading.Timer _pnlRefreshTimer;
        /// <summary>
        /// Serves as both the due time and the period of the full PnL sweep, and as the upper clamp
        /// for the fast-path interval in PnlFastIntervalMs.
        /// </summary>
        private const int PNL_REFRESH_INTERVAL_MS = 5_000;
        /// <summary>
        /// While IsInMaintenanceWindowEt is true, consecutive sweeps must be at least this far
        /// apart. With the 5 s timer that means roughly one tick in sixty (300000 / 5000) actually
        /// calls replayPnl.
        /// </summary>
        private const int PNL_REFRESH_MAINTENANCE_MS = 300_000; // 5 min — Rithmic maintenance window guard

        /// <summary>Rate-limiter for the 5-min maintenance-window PnL refresh.</summary>
        private DateTime _lastMaintPnlRefreshUtc = DateTime.MinValue;

        // Diagnostic PnL stats timer (every 60s) — emits count deltas so we can tell
        // from logs whether the bridge's PnL plant is producing fresh data.
        //   * pnl-stats: 0 deltaUpdates + N deltaReplays → push dead, pull path (replayPnl) still works.
        //   * pnl-stats: positive deltaUpdates              → push alive.
        private System.Threading.Timer _pnlStatsTimer;
        /// <summary>
        /// EmitPnlStats reports intervalSec as this value divided by 1000, i.e. 60.
        /// </summary>
        private const int PNL_STATS_INTERVAL_MS = 60_000;
        /// <summary>
        /// Counter values seen at the previous stats tick. StartPnlStatsTimer resets both to zero,
        /// because a new RCb starts its counters at zero and the first delta would otherwise be
        /// negative after a reconnect.
        /// </summary>
        private long _lastPnlUpdateCount;
        private long _lastPnlReplayCount;
        /// <summary>
        /// Lets RefreshAllAccountsPnl log its first tick unconditionally. Disconnect does not reset
        /// it, so on a later Connect with the same object only failing ticks are logged.
        /// </summary>
        private bool _firstRefreshLogged;
        /// <summary>
        /// One-shot flag for DumpRCallbacksForDiagnostics. It is not cleared by Disconnect either,
        /// so the coverage dump appears once per RithmicSession instance.
        /// </summary>
        private bool _dumpedRCallbacks;

        /// <summary>
        /// Connection points chosen by Connect. In plug-in mode _mdCnnctPt and _ihCnnctPt hold the
        /// loopback endpoints instead of the caller's values, and the login calls read these fields
        /// rather than ConnectParams.
        /// </summary>
        private string _admCnnctPt;
        private string _repoCnnctPt;
        private string _mdCnnctPt;
        private string _tsCnnctPt;
        private string _pnlCnnctPt;
        private string _ihCnnctPt;

        /// <summary>
        /// Created by SubscribeAllAccountsPnl, which first disposes any previous instance, and
        /// disposed by Disconnect. Each tick calls RepullExecutionsForOpenPositions.
        /// </summary>
        private System.Threading.Timer _execReplayTimer;
        private const int EXEC_REPLAY_INTERVAL_MS = 60_000;

        /// <summary>
        /// How long the ReplayOpenOrders worker waits on the account's event for each replay reply
        /// before moving on. With PTR_REPLAY_FULL=1 there are up to three such waits, so about 7.5
        /// s per account in the worst case.
        /// </summary>
        private const int REPLAY_REPLY_WAIT_MS = 2500;

        /// <summary>
        /// Guards replacement of _engine, _rc and _adm. Connect and Disconnect change them under
        /// it, and the timers, IsConnected, Accounts and Status read them under it. Connect's long
        /// login waits run after the lock is released.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// MD subscription flags added via SubscribeExtra on top of the
        /// baseline (prints + best bid/ask). Keyed "exchange|symbol" —
        /// MdFlagsFor() reads it on every (re)subscribe so a plain subscribe
        /// never drops an extra subscription.
        /// </summary>
        private readonly Dictionary<string, SubscriptionFlags> _mdExtraFlags =
            new Dictionary<string, SubscriptionFlags>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per-account order replay start time (ms); guards against stacked replays.</summary>
        private readonly ConcurrentDictionary<string, long> _orderReplayInFlight = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Single-slot gate, so ReplayOpenOrders workers queued on the thread pool run one at a
        /// time across all accounts. Each worker releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _replaySerial = new SemaphoreSlim(1, 1);

        /// <summary>Optional fast-path PnL refresh cadence (ms). 0 = disabled.
        /// PTR_PNL_FAST_MS (default 500, clamped to 250–5000) refreshes only "hot"
        /// accounts that recently showed an open position or open PnL.
        /// Other accounts stay on the slow 5s sweep.</summary>
        private System.Threading.Timer _pnlFastTimer;
        private const int PNL_FAST_INTERVAL_DEFAULT_MS = 500;
        private int _pnlFastBusy; // singleton guard — skip the tick if the previous one is still running
        /// <summary>
        /// Reads PTR_PNL_FAST_MS. Unset, empty or unparsable gives 500, and zero or negative
        /// disables the fast path. Any other value is clamped to 250..5000, so "100" gives 250,
        /// "2000" stays 2000 and "9000" gives 5000.
        /// </summary>
        private static int PnlFastIntervalMs() {
            try {
                var v = Environment.GetEnvironmentVariable("PTR_PNL_FAST_MS");
                if (!string.IsNullOrEmpty(v) && int.TryParse(v, out var n)) {
                    if (n <= 0) return 0;
                    return Math.Max(250, Math.Min(PNL_REFRESH_INTERVAL_MS, n));
                }
            } catch { }
            return PNL_FAST_INTERVAL_DEFAULT_MS;
        }
        /// <summary>
        /// Stops any existing refresh timers first, so calling it twice never leaves two sweeps
        /// running. The first sweep tick comes 5 s after start, not immediately;
        /// SubscribeAllAccountsPnl has already called replayPnl once per account during Connect.
        /// </summary>
        private void StartPnlRefreshTimer()
        {
            StopPnlRefreshTimer();
            _pnlRefreshTimer = new System.Threading.Timer(
                _ => RefreshAllAccountsPnl(),
                null,
                dueTime: PNL_REFRESH_INTERVAL_MS,
                period: PNL_REFRESH_INTERVAL_MS);
            // The fast timer is created only for a positive interval. StopPnlRefreshTimer handles
            // a null _pnlFastTimer.
            var fastMs = PnlFastIntervalMs();
            if (fastMs > 0) _pnlFastTimer = new System.Threading.Timer(
                _ => RefreshHotAccountsPnl(),
                null, dueTime: fastMs, period: fastMs);
        }

        /// <summary>
        /// Each field is cleared before its timer is disposed. Disposing a System.Threading.Timer
        /// prevents further ticks, but a callback already running may still finish afterwards.
        /// </summary>
        private void StopPnlRefreshTimer()
        {
            var t = _pnlRefreshTimer;
            _pnlRefreshTimer = null;
            if (t != null) {
                try { t.Dispose(); } catch { /* nothing to do */ }
            }
            var q = _pnlFastTimer;
            _pnlFastTimer = null;
            if (q != null) { try { q.Dispose(); } catch { } }
        }

        /// <summary>Fast-path refresh — only replayPnl() for accounts marked hot
        /// (non-zero position or open PnL within the last 15s). Expired entries
        /// are dropped; with no hot accounts this tick does nothing.</summary>
        private void RefreshHotAccountsPnl()
        {
            // Interlocked guard. If the previous fast tick is still inside its replayPnl calls,
            // this tick returns at once instead of overlapping, and the finally block reopens the
            // gate.
            if (Interlocked.Exchange(ref _pnlFastBusy, 1) == 1) return;
            try {
                REngine eng;
                RCb cb;
                // Takes a snapshot of the engine and callbacks under _lock and then works on the
                // locals, so Disconnect nulling the fields mid-loop cannot turn into a null
                // dereference here.
                lock (_lock) { eng = _engine; cb = _rc; }
                if (eng == null || cb == null) return;
                // Runs only while the trading plant is logged in. PnlHotUntilMs is filled by
                // RCb.EmitPnl, so with no active accounts this tick costs almost nothing.
                if (!cb.LoggedIntoTs) return;
                if (cb.PnlHotUntilMs.IsEmpty) return;          // nothing active — skip the tick entirely
                if (IsInMaintenanceWindowEt()) return;          // 5-min sweep path handles maintenance
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Removing entries while enumerating a ConcurrentDictionary is allowed. An account
                // marked hot at 10000 ms expires at 25000 ms and is dropped on the first tick
                // after that time.
                foreach (var kv in cb.PnlHotUntilMs) {
                    if (kv.Value < now) { cb.PnlHotUntilMs.TryRemove(kv.Key, out _); continue; }
                    // Hot ids that are no longer in AccountsRapi, for example after an AccountList
                    // rebuild, are skipped here and left to expire.
                    if (!cb.AccountsRapi.TryGetValue(kv.Key, out var info) || info == null) continue;
                    try {
                        // A new AccountInfo built from the FCM, IB and account ids is passed
                        // instead of the cached object. Every replayPnl, subscribe and replay call
                        // in this class follows the same pattern.
                        var blank = new AccountInfo(info.FcmId, info.IbId, info.AccountId);
                        eng.replayPnl(blank, "PTR-Tracker-fast");
                    } catch { /* WS transient — next tick retries */ }
                }
            } catch {
            } finally {
                Interlocked.Exchange(ref _pnlFastBusy, 0);
            }
        }

        /// <summary>
        /// Resets the baselines because the counters live in the current RCb, which Connect
        /// recreates on each connection.
        /// </summary>
        private void StartPnlStatsTimer()
        {
            StopPnlStatsTimer();
            _lastPnlUpdateCount = 0L;
            _lastPnlReplayCount = 0L;
            _pnlStatsTimer = new System.Threading.Timer(
                _ => EmitPnlStats(),
                null,
                dueTime: PNL_STATS_INTERVAL_MS,
                period: PNL_STATS_INTERVAL_MS);
        }

        private void StopPnlStatsTimer()
        {
            var t = _pnlStatsTimer;
            _pnlStatsTimer = null;
            if (t != null) {
                try { t.Dispose(); } catch { /* nothing to do */ }
            }
        }

        /// <summary>
        /// Reads the counters with Interlocked.Read because RCb increments them from callback
        /// threads. For example, totals of 120 updates and 40 replays against 100 and 40 a minute
        /// earlier give deltaUpdates 20, deltaReplays 0 and pushAlive true.
        /// </summary>
        private void EmitPnlStats()
        {
            RCb cb;
            lock (_lock) { cb = _rc; }
            if (cb == null) return;
            long nowUpd = Interlocked.Read(ref cb.PnlUpdateCount);
            long nowRep = Interlocked.Read(ref cb.PnlReplayCount);
            long deltaUpd = nowUpd - _lastPnlUpdateCount;
            long deltaRep = nowRep - _lastPnlReplayCount;
            _lastPnlUpdateCount = nowUpd;
            _lastPnlReplayCount = nowRep;
            _emit("debug", new {
                kind = "pnl-stats",
                intervalSec = PNL_STATS_INTERVAL_MS / 1000,
                totalUpdates = nowUpd,
                totalReplays = nowRep,
                deltaUpdates = deltaUpd,
                deltaReplays = deltaRep,
                pushAlive = deltaUpd > 0,
            });
        }

        /// <summary>
        /// Detect whether we're currently inside the Rithmic weekly maintenance
        /// window: Fri 6:00 PM ET – Sun noon ET each week.
        /// Used to throttle the refresh polls while no new ticks come in anyway.
        /// </summary>
        private static bool IsInMaintenanceWindowEt()
        {
            // Any failure, including neither time zone id resolving, returns false, so the
            // refreshes keep their normal rate.
            try {
                TimeZoneInfo tz;
                // Tries the Windows zone id first and the IANA id on failure, so it resolves
                // against either kind of host time zone database.
                try { tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
                catch { tz = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
                // ConvertTime applies daylight saving, so the window follows Eastern wall-clock
                // time. Friday 22:30 UTC in summer is 18:30 EDT and gives true; Sunday 16:30 UTC
                // in summer is 12:30 EDT and gives false, because the check is hr < 12.
                var nowEt = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
                var dow = nowEt.DayOfWeek;
                var hr = nowEt.Hour;
                if (dow == DayOfWeek.Friday  && hr >= 18) return true;
                if (dow == DayOfWeek.Saturday)            return true;
                if (dow == DayOfWeek.Sunday  && hr < 12)  return true;
                return false;
            } catch { return false; }
        }

        /// <summary>
        /// Periodic backstop: re-pulls PnL for every known Rithmic account,
        /// using a fresh <see cref="AccountInfo"/> copy (FCM / IB / account id)
        /// for each replayPnl call.
        /// </summary>
        private void RefreshAllAccountsPnl()
        {
            REngine eng;
            RCb cb;
            lock (_lock) { eng = _engine; cb = _rc; }
            if (eng == null || cb == null) return;
            // Without the trading plant login the sweep does nothing, including the first-tick
            // log.
            if (!cb.LoggedIntoTs) return;

            // Maintenance-window guard: during the weekly downtime the sweep
            // runs at most once every 5 minutes.
            if (IsInMaintenanceWindowEt()) {
                var nowUtc = DateTime.UtcNow;
                // _lastMaintPnlRefreshUtc starts at DateTime.MinValue, so the first tick inside a
                // window always runs. After that a tick runs only if 300000 ms have passed since
                // the last one that ran, and ticks outside the window leave the timestamp
                // untouched.
                if ((nowUtc - _lastMaintPnlRefreshUtc).TotalMilliseconds < PNL_REFRESH_MAINTENANCE_MS) return;
                _lastMaintPnlRefreshUtc = nowUtc;
            }

            int ok = 0;
            int fail = 0;
            // Iterates the live ConcurrentDictionary, which tolerates AccountList clearing and
            // refilling it concurrently. Accounts added during the loop may or may not be visited
            // on this tick.
            foreach (var kvp in cb.AccountsRapi) {
                var info = kvp.Value;
                if (info == null) continue;
                try {
                    // Each account has its own try, so one failing replayPnl only bumps fail and
                    // emits a debug event, and the remaining accounts are still refreshed.
                    var blank = new AccountInfo(info.FcmId, info.IbId, info.AccountId);
                    eng.replayPnl(blank, "PTR-Tracker-refresh");
                    ok++;
                } catch (Exception e) {
                    fail++;
                    _emit("debug", new {
                        message = "periodic replayPnl failed",
                        accountId = kvp.Key,
                        detail = e.InnerException?.Message ?? e.Message,
                    });
                }
            }
            // Log the first tick so the debug panel shows the poll is firing,
            // and every tick on which any call failed.
            if (!_firstRefreshLogged || fail > 0) {
                // Once this flag is set, a tick where every call succeeds emits nothing, which
                // keeps the debug stream to the first tick plus failing ticks.
                _firstRefreshLogged = true;
                _emit("debug", new {
                    kind = "pnl-refresh-tick",
                    intervalMs = PNL_REFRESH_INTERVAL_MS,
                    okCalls = ok,
                    failedCalls = fail,
                });
            }
        }

        /// <summary>
        /// Only stores the emitter; nothing connects until Connect is called.
        /// </summary>
        public RithmicSession(EventEmitter emit)
        {
            _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        }

        /// <summary>
        /// True when callbacks exist and either the market data or the PnL plant has reported
        /// LoginComplete. Trading and history logins do not count, matching the plant-login wait in
        /// Connect.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    return _rc != null && (_rc.LoggedIntoMd || _rc.LoggedIntoPnl);
                }
            }
        }

        /// <summary>
        /// Copies RCb.Accounts into an array under _lock, so the caller's list does not change when
        /// a later AccountList rebuild happens. Returns an empty array when disconnected.
        /// </summary>
        public IReadOnlyList<AccountInfoDto> Accounts
        {
            get
            {
                lock (_lock)
                {
                    return _rc?.Accounts.ToArray() ?? Array.Empty<AccountInfoDto>();
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. Worst case it waits 30 s for the repository,
        /// 10 s for agreements and 30 s for plants, then up to 5, 8, 15, 5 and 5 s more; each wait
        /// returns as soon as its condition holds.
        /// </summary>
        public object Connect(ConnectParams p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrEmpty(p.Username)) throw new ArgumentException("username required");
            if (string.IsNullOrEmpty(p.Password)) throw new ArgumentException("password required");

            // Setup runs under _lock, but the logins below run after it is released, so
            // IsConnected and Status can still answer while Connect blocks.
            lock (_lock)
            {
                // A second Connect while an engine exists returns at once without comparing
                // parameters. To change environment or credentials, Disconnect must run first.
                if (_engine != null)
                {
                    return new { ok = IsConnected, alreadyConnected = true };
                }

                // Fresh callback objects per connection. Login flags, account maps, trade routes,
                // books and fee totals from a previous session go away with the old RCb.
                _adm = new AdmCb(_emit);
                _rc = new RCb(_emit);

                // Env "custom" in any case requires all five server settings to be non-empty. Any
                // other Env value uses the built-in UAT constants.
                bool isCustom = string.Equals(p.Env, "custom", StringComparison.OrdinalIgnoreCase);
                if (isCustom)
                {
                    if (string.IsNullOrEmpty(p.DmnSrvrAddr)
                        || string.IsNullOrEmpty(p.LicSrvrAddr)
                        || string.IsNullOrEmpty(p.LocBrokAddr)
                        || string.IsNullOrEmpty(p.LoggerAddr)
                        || string.IsNullOrEmpty(p.DomainName))
                    {
                        throw new ArgumentException(
                            "env=custom requires dmnSrvrAddr, licSrvrAddr, locBrokAddr, loggerAddr, domainName");
                    }
                }

                // The admin connection point falls back to DEFAULT_ADM_CNNCT_PT when the caller
                // leaves it empty.
                string admCnnctPt = !string.IsNullOrEmpty(p.AdmCnnctPt)
                    ? p.AdmCnnctPt
                    : DEFAULT_ADM_CNNCT_PT;

                // The repository, trading and PnL connection points have no defaults, and an empty
                // one throws before any network call. The MD and history points may be missing and
                // become string.Empty.
                if (string.IsNullOrEmpty(p.RepoCnnctPt))
                    throw new ArgumentException("repoCnnctPt is required — JS pipeline didn't hydrate from gateway table. Check gatewayKey is being sent.");
                if (string.IsNullOrEmpty(p.TsCnnctPt))
                    throw new ArgumentException("tsCnnctPt is required — JS pipeline didn't hydrate from gateway table. Check gatewayKey is being sent.");
                if (string.IsNullOrEmpty(p.PnlCnnctPt))
                    throw new ArgumentException("pnlCnnctPt is required — JS pipeline didn't hydrate from gateway table. Check gatewayKey is being sent.");

                string repoCnnctPt = p.RepoCnnctPt;
                string mdCnnctPt   = p.MdCnnctPt   ?? string.Empty;
                string tsCnnctPt   = p.TsCnnctPt;
                string pnlCnnctPt  = p.PnlCnnctPt;
                string ihCnnctPt   = p.IhCnnctPt   ?? string.Empty;

                _admCnnctPt  = admCnnctPt;
                _repoCnnctPt = repoCnnctPt;
                _mdCnnctPt   = mdCnnctPt;
                _tsCnnctPt   = tsCnnctPt;
                _pnlCnnctPt  = pnlCnnctPt;
                _ihCnnctPt   = ihCnnctPt;

                // Plug-in mode: route MD/IH through the R|Trader Pro local proxy.
                var pluginMode = p.PluginMode;
                // Plug-in mode replaces only the MD and history targets. Trading and PnL still use
                // the caller's connection points, and the repository login below is skipped.
                if (pluginMode) {
                    // The encodings must be in the process environment at login time.
                    try {
                        // Set before the REngine is constructed and before login. A failure here
                        // only produces a warning, and plug-in mode still goes ahead.
                        Environment.SetEnvironmentVariable("RAPI_MD_ENCODING", PLUGIN_RAPI_MD_ENCODING);
                        Environment.SetEnvironmentVariable("RAPI_IH_ENCODING", PLUGIN_RAPI_IH_ENCODING);
                    } catch (Exception ex) {
                        _emit("warn", new { message = "plugin-mode env-var set failed: " + ex.Message });
                    }
                    // The original targets are kept only to report them in the status event.
                    var origMd = mdCnnctPt;
                    var origIh = ihCnnctPt;
                    mdCnnctPt = PLUGIN_MD_ENDPOINT;
                    ihCnnctPt = PLUGIN_IH_ENDPOINT;
                    _mdCnnctPt = mdCnnctPt;
                    _ihCnnctPt = ihCnnctPt;
                    _emit("status", new {
                        phase = "plugin-mode-enabled",
                        mdEndpoint = mdCnnctPt,
                        ihEndpoint = ihCnnctPt,
                        rapiMdEncoding = PLUGIN_RAPI_MD_ENCODING,
                        rapiIhEncoding = PLUGIN_RAPI_IH_ENCODING,
                        originalMdEndpoint = origMd,
                        originalIhEndpoint = origIh,
                        message = "MD/IH routed through R|Trader Pro local proxy; TS/PnL still direct",
                    });
                }

                // Log file path — single per-user directory that's deterministic.
                string logPath;
                // Uses PTR_BRIDGE_LOG_DIR when set and non-blank, otherwise
                // LocalApplicationData/PTR-Tracker/rithmic-bridge. If creating the directory
                // throws, the log goes to the temp directory, so REngine always receives a path.
                try {
                    var logDir = Environment.GetEnvironmentVariable("PTR_BRIDGE_LOG_DIR");
                    if (string.IsNullOrWhiteSpace(logDir)) {
                        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        logDir = System.IO.Path.Combine(localApp, "PTR-Tracker", "rithmic-bridge");
                    }
                    System.IO.Directory.CreateDirectory(logDir);
                    logPath = System.IO.Path.Combine(logDir, "rithmic-bridge.log");
                } catch {
                    logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rithmic-bridge.log");
                }

                // AppName comes from PTR_RITHMIC_APPNAME, trimmed, when it is set and non-blank,
                // otherwise "PTR-Tracker". Server addresses and domain come from ConnectParams
                // only for Env "custom".
                var engineParams = new REngineParams
                {
                    // AppName can be overridden via PTR_RITHMIC_APPNAME.
                    AppName = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PTR_RITHMIC_APPNAME"))
                        ? "PTR-Tracker"
                        : Environment.GetEnvironmentVariable("PTR_RITHMIC_APPNAME").Trim(),
                    AppVersion = "1.0.0",
                    AdmCallbacks = _adm,
                    DmnSrvrAddr = isCustom ? p.DmnSrvrAddr : UAT_DMN_SRVR,
                    DomainName = isCustom ? p.DomainName : UAT_DOMAIN,
                    LicSrvrAddr = isCustom ? p.LicSrvrAddr : UAT_LIC_SRVR,
                    LocBrokAddr = isCustom ? p.LocBrokAddr : UAT_LOC_BROK,
                    LoggerAddr = isCustom ? p.LoggerAddr : UAT_LOGGER,
                    LogFilePath = logPath,
                };

                // Reports env "test" for every non-custom Env, because all of those map to the UAT
                // constants.
                _emit("status", new {
                    phase = "engine-init",
                    env = isCustom ? "custom" : "test",
                    domain = engineParams.DomainName,
                    mdEndpoint = mdCnnctPt,
                    tsEndpoint = tsCnnctPt,
                    repoEndpoint = repoCnnctPt,
                    pluginMode,
                });

                // Assigned inside the lock, so from here on Disconnect can shut the engine down
                // even if a later login step throws. Until then, further Connect calls return
                // alreadyConnected.
                _engine = new REngine(engineParams);

                // Wire profile handler so UserProfile can be requested once TS logs in.
                try {
                    // RCb keeps its own reference to the engine so its trading-plant LoginComplete
                    // handler can request the user profile.
                    if (_rc != null) _rc.EngineForProfile = _engine;
                } catch { /* ignore */ }
            }

            // Repository login first — validates user/password and returns the
            // user's agreement status. All login slots get the same credentials.
            //
            // Plug-in mode skips repository login entirely — the operator's
            // R|Trader Pro session has already authenticated the user and
            // accepted any mandatory agreements.
            if (!p.PluginMode) {
                // RepositoryStatus is set to InProgress before the call because it starts at
                // NotLoggedIn. Without that, the "not InProgress" wait below would pass at once.
                // RCb.Alert later moves it to LoggedIn or Failed.
                _emit("status", new { phase = "repository-login", endpoint = _repoCnnctPt });
                _rc.RepositoryStatus = LoginPhase.InProgress;
                _engine.loginRepository(_rc, string.Empty, p.Username, p.Password, _repoCnnctPt);

                // Waits only while the status is InProgress. A status that never leaves
                // InProgress runs into this timeout.
                if (!WaitFor(() => _rc.RepositoryStatus != LoginPhase.InProgress, 30_000))
                    throw new TimeoutException("repository login timed out");
                // Only Failed throws; LoggedIn goes on to the agreement check.
                if (_rc.RepositoryStatus == LoginPhase.Failed)
                    throw new InvalidOperationException("repository login failed");

                // The result of this wait is ignored. If no AgreementList arrives within 10 s, the
                // unaccepted count is still zero and login continues.
                WaitFor(() => _rc.ReceivedAgreementList, 10_000);
                // Any mandatory, active agreement not marked "accepted" aborts Connect, after
                // logging out of the repository.
                if (_rc.UnacceptedMandatoryAgreementCount > 0)
                {
                    _engine.logoutRepository();
                    throw new InvalidOperationException(
                        $"{_rc.UnacceptedMandatoryAgreementCount} mandatory agreement(s) unaccepted — " +
                        "log into R|Trader Pro on Rithmic Test and sign them, then retry.");
                }
                // The repository session is used only for these checks and is closed before the
                // plant logins.
                _engine.logoutRepository();
            } else {
                _emit("status", new {
                    phase = "repository-skipped",
                    reason = "plug-in mode; R|Trader Pro already authenticated user + agreements",
                });
            }

            // DisableMd sends an empty MD target, so the plant login runs without market data.
            string mdConnectTarget = p.DisableMd ? string.Empty : _mdCnnctPt;
            // Plug-in mode prerequisite: the host MUST be listening on 127.0.0.1:3010 (R|Trader Pro running, plug-ins allowed in settings).
            // If nothing is there, log in without market data so order lines still arrive.
            if (!string.IsNullOrEmpty(mdConnectTarget) && mdConnectTarget == PLUGIN_MD_ENDPOINT && !IsTcpEndpointListening(PLUGIN_MD_ENDPOINT, timeoutMs: 700)) {
                // Only the loopback plug-in MD endpoint is probed; a direct MD endpoint is passed
                // on untested. When the probe fails, p.DisableMd is set, so the wait below needs
                // only PnL and the status event reports MD as disabled.
                Console.Error.WriteLine("[MD] plug-in mode requested but nothing is listening on "+PLUGIN_MD_ENDPOINT+" (R|Trader Pro not running / plug-ins not allowed). Logging in WITHOUT market data so order lines are delivered.");
                _emit("warn", new { message = "plugin MD proxy not reachable; market data disabled for this session (order lines need this)", endpoint = PLUGIN_MD_ENDPOINT });
                mdConnectTarget = string.Empty;
                p.DisableMd = true;
            }
            // The history plant is used only when EnableHistory is set and a history point exists.
            // Otherwise all four history arguments to login are empty strings.
            bool ihConnected = p.EnableHistory && !string.IsNullOrEmpty(_ihCnnctPt);
            _emit("status", new {
                phase = "plant-login",
                mdEndpoint = mdConnectTarget,
                ihEndpoint = ihConnected ? _ihCnnctPt : string.Empty,
                tsEndpoint = _tsCnnctPt,
                pnlEndpoint = _pnlCnnctPt,
                disableMd = p.DisableMd,
                pluginMode = p.PluginMode,
            });
            // One call starts every plant with the same username and password. Each plant reports
            // LoginComplete separately through RCb.Alert, which the waits below poll.
            _engine.login(
                _rc,
                string.Empty,            // appVersion
                p.Username,
                p.Password,
                mdConnectTarget,
                Constants.DEFAULT_ENVIRONMENT_KEY,
                p.Username,              // TS user
                p.Password,              // TS pass
                _tsCnnctPt,
                _pnlCnnctPt,
                ihConnected ? Constants.DEFAULT_ENVIRONMENT_KEY : string.Empty,
                ihConnected ? p.Username : string.Empty,
                ihConnected ? p.Password : string.Empty,
                ihConnected ? _ihCnnctPt : string.Empty);

            // With MD disabled the wait needs PnL; otherwise MD or PnL is enough. The trading
            // plant is not required at this point.
            if (!WaitFor(
                p.DisableMd
                    ? (() => _rc.LoggedIntoPnl)
                    : (Func<bool>)(() => _rc.LoggedIntoMd || _rc.LoggedIntoPnl),
                30_000))
            {
                throw new TimeoutException(p.DisableMd
                    ? "plant login timed out (PnL did not reach LoginComplete with MD disabled)"
                    : "plant login timed out (neither MD nor PnL reached LoginComplete)");
            }

            // TS plant sometimes lags — wait briefly, but proceed without it if
            // it doesn't reach LoginComplete. The balance / PnL stream works
            // without it; only order routing is lost.
            WaitFor(() => _rc.LoggedIntoTs, timeoutMs: 5_000);
            // The session continues either way. Both PnL refresh timers stay idle while
            // LoggedIntoTs is false, because they check it on every tick.
            if (!_rc.LoggedIntoTs) {
                _emit("warn", new {
                    message = "Trading System (TS) plant did not reach LoginComplete — proceeding without it. Balance + PnL streams still work; order routing is unavailable on this session.",
                    mdLoggedIn = _rc.LoggedIntoMd,
                    tsLoggedIn = _rc.LoggedIntoTs,
                    pnlLoggedIn = _rc.LoggedIntoPnl,
                });
            }
            // The history login result is only reported and never fails Connect; ReplayBars checks
            // LoggedIntoIh itself.
            if (ihConnected)
            {
                WaitFor(() => _rc.LoggedIntoIh, 8_000);
                _emit("status", new { phase = "history-login", loggedIn = _rc.LoggedIntoIh, endpoint = _ihCnnctPt });
            }

            // After login: wait for the PnL plant to reach LoginComplete and
            // for AccountList to fire.
            WaitFor(() => _rc.LoggedIntoPnl, timeoutMs: 15_000);
            // AccountsRapi is filled by RCb.AccountList, and this wait ends as soon as the first
            // account arrives.
            WaitFor(() => _rc.AccountsRapi.Count > 0, timeoutMs: 5_000);

            // Fall back to getAccounts() if the account list callback didn't fire.
            var accountsBefore = _rc?.AccountsRapi?.Count ?? 0;
            // Fallback: getAccounts("active") requests the roster, and RCb.AccountList fills
            // AccountsRapi when the reply comes in.
            if (accountsBefore == 0) {
                _emit("warn", new {
                    message = "AccountList callback didn't fire (TS plant didn't reach LoginComplete) — falling back to REngine.getAccounts() for the roster.",
                });
                try {
                    _engine.getAccounts("active");
                    WaitFor(() => _rc.AccountsRapi.Count > 0, 5_000);
                    if (_rc.AccountsRapi.Count > 0) {
                        _emit("status", new {
                            phase = "account-fallback-getAccounts",
                            accountsFound = _rc.AccountsRapi.Count,
                        });
                    } else {
                        _emit("warn", new {
                            message = "getAccounts('active') fired but AccountList callback did not arrive within 5s. Continuing — balance + PnL will work but account roster may be empty.",
                        });
                    }
                } catch (Exception e) {
                    _emit("warn", new { message = "getAccounts() fallback failed: " + e.Message });
                }
            }

            // Diagnostic dump — once per session, list which RCallbacks
            // methods RCb overrides.
            DumpRCallbacksForDiagnostics();

            // PnL / order subscription — explicit per-account calls.
            SubscribeAllAccountsPnl();

            // Optional initial market-data subscription.
            if (!string.IsNullOrEmpty(p.Exchange) && !string.IsNullOrEmpty(p.Symbol))
            {
                // MdFlagsFor also adds any extras already registered for this pair on this
                // RithmicSession, since Disconnect does not clear _mdExtraFlags.
                Subscribe(p.Exchange, p.Symbol);
            }

            // Periodic replayPnl keeps the PnL cache fresh (5s sweep + fast path),
            // plus the 60s PnL stats diagnostic.
            StartPnlRefreshTimer();
            // Timers start only after the login sequence finished; an exception earlier in Connect
            // leaves them off.
            StartPnlStatsTimer();

            return new
            {
                loggedIn = true,
                plantsLoggedIn = PlantsLoggedIn(),
                accounts = Accounts,
            };
        }

        /// <summary>
        /// Stops the timers before taking _lock so no new tick starts against the engine being shut
        /// down; a tick already running holds its own snapshots. Logout and shutdown failures only
        /// warn, and the fields are cleared regardless, so the object can Connect again.
        /// </summary>
        public object Disconnect()
        {
            StopPnlRefreshTimer();
            StopPnlStatsTimer();
            try { _execReplayTimer?.Dispose(); _execReplayTimer = null; } catch { }
            lock (_lock)
            {
                // Even without an engine, the timers above have been stopped, and the result
                // reports alreadyDisconnected.
                if (_engine == null) return new { ok = true, alreadyDisconnected = true };
                try { _engine.logout(); } catch (Exception e) { _emit("warn", new { message = "logout: " + e.Message }); }
                try { _engine.shutdown(); } catch (Exception e) { _emit("warn", new { message = "shutdown: " + e.Message }); }
                _engine = null;
                _rc = null;
                _adm = null;
                return new { ok = true };
            }
        }

        /// <summary>
        /// IsConnected and Accounts take _lock again inside this lock. Monitor locks are reentrant
        /// on the same thread, so the nesting does not block.
        /// </summary>
        public object Status()
        {
            lock (_lock)
            {
                return new
                {
                    loggedIn = IsConnected,
                    plantsLoggedIn = PlantsLoggedIn(),
                    accounts = Accounts,
                };
            }
        }

        /// <summary>
        /// Lists only "MD" and "TS" from the login flags; PnL and history are never included. For
        /// example, MD down and TS up gives ["TS"]. Status calls it under _lock.
        /// </summary>
        private string[] PlantsLoggedIn()
        {
            return _rc == null ? Array.Empty<string>() : new[]
            {
                _rc.LoggedIntoMd ? "MD" : null,
                _rc.LoggedIntoTs ? "TS" : null,
            }.Where(s => s != null).ToArray();
        }

        /// <summary>
        /// Re-requests the account list, re-runs the per-account subscriptions
        /// and re-emits the roster.
        /// </summary>
        public object RefreshAccounts()
        {
            // Detects the reply through AccountListVersion rather than the account count, since a
            // refreshed list can have the same size. callbackFired is false after 3 s without a
            // new version, and the subscriptions still run over whatever accounts are cached.
            if (_engine == null) throw new InvalidOperationException("not connected");
            int before = _rc?.AccountsRapi?.Count ?? 0;
            int beforeVer = _rc?.AccountListVersion ?? 0;
            try {
                _engine.getAccounts("active");
                bool callbackFired = WaitFor(() => (_rc?.AccountListVersion ?? 0) > beforeVer, 3_000);
                // Re-running SubscribeAllAccountsPnl also replaces the execution re-pull timer and
                // repeats the method dumps and the historical backfill probe.
                try { SubscribeAllAccountsPnl(); }
                catch (Exception e) { _emit("warn", new { message = "SubscribeAllAccountsPnl during refresh failed: " + e.Message }); }
                int after = _rc?.AccountsRapi?.Count ?? 0;
                try { _emit("accounts", new { accounts = Accounts.ToArray() }); }
                catch (Exception e) { _emit("warn", new { message = "re-emit accounts during refresh failed: " + e.Message }); }
                // added is a plain difference and can be negative when accounts disappear; before
                // 3 and after 2 gives -1.
                _emit("status", new { phase = "accounts-refreshed", before, after, added = after - before, callbackFired });
                return new { ok = true, before, after, added = after - before, callbackFired, accounts = Accounts };
            } catch (Exception e) {
                _emit("warn", new { message = "RefreshAccounts failed: " + e.Message });
                throw;
            }
        }

        /// <summary>
        /// Uses MdFlagsFor, so depth or settlement extras registered earlier for the pair stay on.
        /// A plain Subscribe never narrows a previous SubscribeExtra.
        /// </summary>
        public object Subscribe(string exchange, string symbol)
        {
            if (_engine == null) throw new InvalidOperationException("not connected");
            _engine.subscribe(exchange, symbol, MdFlagsFor(exchange, symbol), null);
            _emit("status", new { phase = "subscribed", exchange, symbol });
            return new { ok = true, exchange, symbol };
        }

        /// <summary>Baseline flags (prints + best bid/ask) plus any extras registered for the symbol.</summary>
        private SubscriptionFlags MdFlagsFor(string exchange, string symbol)
        {
            // The key is "exchange|symbol" with case-insensitive comparison, so extras stored for
            // "EX|SYM1" also apply to "ex|sym1".
            var flags = SubscriptionFlags.Prints | SubscriptionFlags.Best;
            // _mdExtraFlags is its own lock object and does not depend on _lock.
            lock (_mdExtraFlags)
            {
                if (_mdExtraFlags.TryGetValue(exchange + "|" + symbol, out var extra)) flags |= extra;
            }
            return flags;
        }

        /// <summary>
        /// Adds settlement and/or depth-of-book to a symbol's subscription.
        /// Extras only accumulate; the symbol is re-subscribed when the flag set grows.
        /// </summary>
        public object SubscribeExtra(string exchange, string symbol, bool settlement, bool depth)
        {
            // Extras only accumulate. Passing false never removes a stored flag, so a call with
            // both false on a pair that already has Quotes still reports depth true and keeps the
            // book.
            if (_engine == null) throw new InvalidOperationException("not connected");
            SubscriptionFlags flags = 0;
            if (settlement) flags |= SubscriptionFlags.Settlement;
            if (depth) flags |= SubscriptionFlags.Quotes;
            string key = exchange + "|" + symbol;
            bool resubscribe;
            lock (_mdExtraFlags)
            {
                // Merging with the stored flags means the returned settlement and depth describe
                // the combined subscription, not just this call. For example, stored Settlement
                // plus a call with depth only gives Settlement|Quotes, both values true, and a
                // resubscribe.
                bool had = _mdExtraFlags.TryGetValue(key, out var prev);
                if (had) {
                    flags |= prev;
                    depth = depth || (prev & SubscriptionFlags.Quotes) != 0;
                    settlement = settlement || (prev & SubscriptionFlags.Settlement) != 0;
                }
                // Resubscribes when the pair had no entry or the merged set grew. A first call
                // with both flags false also counts as new, yet stores nothing, because the flags
                // stay 0.
                resubscribe = !had || prev != flags;
                if (flags == 0) _mdExtraFlags.Remove(key);
                else _mdExtraFlags[key] = flags;
            }
            // Without depth in the merged set, the cached book for the symbol is dropped. Books
            // are keyed by symbol alone.
            if (!depth && _rc != null) _rc.ClearBook(symbol);
            if (resubscribe) {
                // Unsubscribes first and tolerates failure, for example when the pair was never
                // subscribed, then subscribes again with the full merged flags.
                try { _engine.unsubscribe(exchange, symbol); }
                catch (Exception e) { _emit("debug", new { kind = "subscribeExtra-unsub", message = e.Message }); }
                _engine.subscribe(exchange, symbol, MdFlagsFor(exchange, symbol), null);
            }
            if (depth) {
                // rebuildBook is requested on every call whose merged set includes depth, even
                // without a resubscribe. The reply arrives in RCb.LimitOrderBook, which replaces
                // the cached book and emits a snapshot.
                try { _engine.rebuildBook(exchange, symbol, null); }
                catch (Exception e) { _emit("debug", new { kind = "subscribeExtra-rebuildBook", message = e.Message }); }
            }
            _emit("status", new { phase = "subscribedExtra", exchange, symbol, settlement, depth, resubscribed = resubscribe });
            return new { ok = true, exchange, symbol, settlement, depth, resubscribed = resubscribe };
        }

        /// <summary>
        /// Historical bar request on the history plant. type = "daily" | "second" | "minute" (default).
        /// Bars arrive via the Bar / BarReplay callbacks tagged with reqId.
        /// </summary>
        public object ReplayBars(string exchange, string symbol, string type, int period, int startSsboe, int endSsboe, string startDate, string endDate, string reqId)
        {
            // Needs both the engine and the history plant login. Results arrive asynchronously:
            // bars through RCb.Bar and the end marker through RCb.BarReplay, both tagged with
            // reqId through Context.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (_rc == null || !_rc.LoggedIntoIh) throw new InvalidOperationException("history plant not logged in");
            var bars = new ReplayBarParams
            {
                Exchange = exchange,
                Symbol = symbol,
                Context = reqId,
            };
            // A null or unknown type falls through to minute bars. Daily requests use the CCYYMMDD
            // strings and ignore the ssboe range. Second and minute requests use the ssboe range
            // with a period of at least 1, so 0 or -5 becomes 1.
            switch ((type ?? "minute").ToLowerInvariant())
            {
                case "daily":
                    bars.Type = BarType.Daily;
                    bars.StartCcyymmdd = startDate;
                    bars.EndCcyymmdd = endDate;
                    break;
                case "second":
                    bars.Type = BarType.Second;
                    bars.SpecifiedSeconds = Math.Max(1, period);
                    bars.StartSsboe = startSsboe;
                    bars.EndSsboe = endSsboe;
                    break;
                default:
                    bars.Type = BarType.Minute;
                    bars.SpecifiedMinutes = Math.Max(1, period);
                    bars.StartSsboe = startSsboe;
                    bars.EndSsboe = endSsboe;
                    break;
            }
            _engine.replayBars(bars);
            return new { ok = true, reqId };
        }

        /// <summary>
        /// Diagnostic: dump which RCallbacks methods RCb overrides and which
        /// it ignores. One-shot per session.
        /// </summary>
        private void DumpRCallbacksForDiagnostics()
        {
            // Lists the virtual methods declared on RCallbacks itself and checks whether RCb
            // declares one with the same name and parameter types. RCb.TradePrint(TradeInfo) is
            // declared in RCb, so TradePrint lands in the overridden list.
            if (_dumpedRCallbacks) return;
            _dumpedRCallbacks = true;
            try {
                var baseT = typeof(RCallbacks);
                var ourT  = typeof(RCb);
                // IsSpecialName leaves out property and event accessors, and the DeclaringType
                // check leaves out virtuals inherited from object, such as ToString.
                var methods = baseT.GetMethods(BindingFlags.Instance
                                              | BindingFlags.Public
                                              | BindingFlags.NonPublic)
                                   .Where(m => m.IsVirtual && !m.IsSpecialName && m.DeclaringType == baseT)
                                   .ToList();
                var overridden = new List<string>();
                var unoverridden = new List<string>();
                foreach (var m in methods) {
                    // A match counts as overridden only when its DeclaringType is RCb; a match
                    // resolved to the RCallbacks method itself goes to the other list.
                    var ours = ourT.GetMethod(m.Name, m.GetParameters().Select(p => p.ParameterType).ToArray());
                    var sig = m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ")";
                    if (ours != null && ours.DeclaringType == ourT) overridden.Add(sig);
                    else unoverridden.Add(sig);
                }
                _emit("debug", new {
                    kind = "RCallbacks coverage",
                    overridden = overridden.ToArray(),
                    unoverridden = unoverridden.ToArray(),
                });
                Console.Error.WriteLine($"[diag] RCallbacks we OVERRIDE ({overridden.Count}):");
                foreach (var s in overridden) Console.Error.WriteLine($"  + {s}");
                Console.Error.WriteLine($"[diag] RCallbacks NOT overridden ({unoverridden.Count}):");
                foreach (var s in unoverridden) Console.Error.WriteLine($"  - {s}");
            } catch (Exception ex) {
                _emit("warn", new { message = "RCallbacks dump failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Per-account subscription. Iterates the AccountList captured from
        /// the AccountList callback and, for each account, subscribes to
        /// orders and PnL and replays PnL and open orders. Then subscribes
        /// trade routes per FCM/IB, requests the trade-route list and probes
        /// for a historical-fill replay method.
        /// </summary>
        private void SubscribeAllAccountsPnl()
        {
            // Returns silently without an engine. Otherwise it dumps REngine method signatures and
            // one account's properties for diagnostics. It then calls subscribeOrder,
            // subscribePnl, replayPnl and replayOpenOrders for every cached account, each in its
            // own try.
            if (_engine == null) return;
            var enType = _engine.GetType();

            var capturedCandidates = new List<string>();
            // A case-insensitive substring match on the method name. Any listed word qualifies, so
            // replayPnl matches both "replay" and "pnl" and is still listed once.
            foreach (var m in enType.GetMethods()) {
                var n = m.Name;
                var nLower = n.ToLowerInvariant();
                if (nLower.Contains("subscribe") || nLower.Contains("pnl")
                    || nLower.Contains("account") || nLower.Contains("replay")
                    || nLower.Contains("history") || nLower.Contains("execution")
                    || nLower.Contains("order") || nLower.Contains("fill")
                    || nLower.Contains("bracket") || nLower.Contains("trade")
                    || nLower.Contains("sod") || nLower.Contains("user")) {
                    var ps = m.GetParameters();
                    var sig = n + "(" + string.Join(",", ps.Select(p => p.ParameterType.Name + " " + p.Name)) + ")";
                    capturedCandidates.Add(sig);
                }
            }
            _emit("debug", new { kind = "REngine relevant methods (broad filter)", count = capturedCandidates.Count, methods = capturedCandidates.ToArray() });
            Console.Error.WriteLine($"[diag] REngine methods ({capturedCandidates.Count}):");
            foreach (var s in capturedCandidates) Console.Error.WriteLine($"  - {s}");

            // Diagnostic: dump AccountInfo properties from the first captured
            // account to show which fields are populated.
            var firstAcct = _rc.AccountsRapi.Values.FirstOrDefault();
            // FirstOrDefault on a ConcurrentDictionary has no defined order, so the dumped account
            // is any one cached account.
            if (firstAcct != null)
            {
                var acctProps = new List<string>();
                foreach (var pinfo in firstAcct.GetType().GetProperties())
                {
                    // Indexed properties are skipped because GetValue without index arguments
                    // would throw. Values longer than 120 characters are cut and end with an
                    // ellipsis.
                    if (pinfo.GetIndexParameters().Length > 0) continue;
                    object val;
                    try { val = pinfo.GetValue(firstAcct); }
                    catch (Exception) { val = "<unreadable>"; }
                    var display = val?.ToString() ?? "null";
                    if (display.Length > 120) display = display.Substring(0, 120) + "…";
                    acctProps.Add($"{pinfo.PropertyType.Name} {pinfo.Name} = {display}");
                }
                _emit("debug", new { kind = "AccountInfo properties (first account)", accountId = firstAcct.AccountId, props = acctProps.ToArray() });
                Console.Error.WriteLine($"[diag] AccountInfo properties for {firstAcct.AccountId} ({acctProps.Count}):");
                foreach (var s in acctProps) Console.Error.WriteLine($"  - {s}");
            }

            _emit("status", new { phase = "pnl-subscribing", method = "fresh-AccountInfo + subscribeOrder/Pnl + replayPnl/OpenOrders", accountCount = _rc.AccountsRapi.Count });
            int successes = 0, failures = 0;
            // successes counts accounts whose block completed, including ones where an inner call
            // threw and only produced a warning. failures counts exceptions outside those inner
            // tries, such as building the AccountInfo.
            foreach (var kvp in _rc.AccountsRapi) {
                var info = kvp.Value;
                if (info == null) continue;
                try {
                    var blank = new AccountInfo(info.FcmId, info.IbId, info.AccountId);
                    try { _engine.subscribeOrder(blank); }
                    catch (Exception e) { _emit("warn", new { message = "subscribeOrder failed", accountId = kvp.Key, detail = e.InnerException?.Message ?? e.Message }); }
                    try { _engine.subscribePnl(blank); }
                    catch (Exception e) { _emit("warn", new { message = "subscribePnl failed", accountId = kvp.Key, detail = e.InnerException?.Message ?? e.Message }); }
                    try { _engine.replayPnl(blank, "PTR-Tracker"); }
                    catch (Exception e) { _emit("warn", new { message = "replayPnl failed", accountId = kvp.Key, detail = e.InnerException?.Message ?? e.Message }); }
                    try { _engine.replayOpenOrders(blank, "PTR-Tracker"); }
                    catch (Exception e) { _emit("warn", new { message = "replayOpenOrders failed", accountId = kvp.Key, detail = e.InnerException?.Message ?? e.Message }); }
                    successes++;
                } catch (Exception e) {
                    failures++;
                    _emit("warn", new { message = "per-account subscribe/replay setup failed", accountId = kvp.Key, detail = e.InnerException?.Message ?? e.Message });
                }
            }
            _emit("status", new { phase = "pnl-subscribed", successes, failures, total = _rc.AccountsRapi.Count });

            // Dispose any prior periodic re-pull timer.
            try { _execReplayTimer?.Dispose(); _execReplayTimer = null; } catch { }
            // Replaces the previous re-pull timer rather than adding one; the first tick comes 60
            // s later.
            _execReplayTimer = new System.Threading.Timer(_ => RepullExecutionsForOpenPositions(), null, EXEC_REPLAY_INTERVAL_MS, EXEC_REPLAY_INTERVAL_MS);
            // Trade routes are subscribed once per distinct FCM/IB pair, keyed "fcm|ib", so three
            // accounts under one pair produce a single subscribeTradeRoute call.
            var subscribedFcmIbPairs = new HashSet<string>();
            foreach (var kvp in _rc.AccountsRapi) {
                var info = kvp.Value;
                if (info == null) continue;
                var key = info.FcmId + "|" + info.IbId;
                if (subscribedFcmIbPairs.Add(key)) {
                    try { _engine.subscribeTradeRoute(info.FcmId, info.IbId, "PTR-Tracker"); }
                    catch (Exception e) { _emit("warn", new { message = "subscribeTradeRoute failed", fcmId=info.FcmId, ibId=info.IbId, detail = e.InnerException?.Message ?? e.Message }); }
                }
            }
            // listTradeRoutes response populates TradeRoutes for order routing.
            try { _engine.listTradeRoutes("PTR-Tracker"); }
            catch (Exception e) { _emit("warn", new { message = "listTradeRoutes failed", detail = e.InnerException?.Message ?? e.Message }); }

            // History replay: probe REngine for a historical-fill replay method.
            TryBackfillHistoricalFills();
        }

        /// <summary>Invoke replayExecutions on one account.</summary>
        private void TriggerExecutionReplay(AccountInfo info)
        {
            // The window runs from three days back to one minute ahead, in unix seconds cast to
            // int. For example, now = 1,700,000,000 gives startSec 1,699,740,800 and endSec
            // 1,700,000,060. Failures are emitted as warnings rather than thrown.
            if (_engine == null || info == null) return;
            // Window: last 3 days up to one minute in the future.
            int startSec = (int)DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds();
            int endSec = (int)DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds();
            _emit("status", new { phase = "exec-replay-CALL", accountId = info.AccountId,
                                  startSec, endSec });
            try {
                _engine.replayExecutions(info, startSec, endSec, "PTR-Tracker-exec");
            } catch (Exception ex) {
                _emit("warn", new { message = "exec-replay-CALL-THREW",
                                    accountId = info.AccountId, message2 = ex.Message,
                                    inner = ex.InnerException?.Message });
            }
        }

        /// <summary>Re-pull executions for accounts with non-zero position.</summary>
        private void RepullExecutionsForOpenPositions()
        {
            // Account ids come from AccountsWithPosition, which RCb.EmitPnl fills, and are
            // resolved to cached AccountInfo; ids no longer in AccountsRapi are skipped. Replies
            // arrive in RCb.ExecutionReplay.
            if (_engine == null || _rc == null) return;
            // Lists every id currently marked as holding a position, including any skipped below.
            _emit("status", new { phase = "exec-repull-TICK", phantomAccounts = string.Join(",", _rc.AccountsWithPosition.Keys) });
            foreach (var accountId in _rc.AccountsWithPosition.Keys)
            {
                if (string.IsNullOrEmpty(accountId)) continue;
                if (!_rc.AccountsRapi.TryGetValue(accountId, out var info) || info == null) continue;
                try {
                    var blank = new AccountInfo(info.FcmId, info.IbId, info.AccountId);
                    TriggerExecutionReplay(blank);
                } catch (Exception e) {
                    _emit("warn", new { message = "replayExecutions re-pull failed", accountId, detail = e.InnerException?.Message ?? e.Message });
                }
            }
        }

        /// <summary>Probe REngine for plausible historical-replay methods and invoke the first usable one per account.</summary>
        private void TryBackfillHistoricalFills()
        {
            // REngine method names are matched against HISTORICAL_REPLAY_METHOD_CANDIDATES
            // case-insensitively. The inner break adds each method once, but overloads sharing a
            // name are all added.
            if (_engine == null || _rc == null) return;
            var enType = _engine.GetType();
            var candidateMethods = new List<MethodInfo>();
            foreach (var m in enType.GetMethods()) {
                foreach (var target in HISTORICAL_REPLAY_METHOD_CANDIDATES) {
                    if (string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase)) {
                        candidateMethods.Add(m);
                        break;
                    }
                }
            }
            _emit("status", new {
                phase = "historical-backfill",
                candidatesFound = candidateMethods.Select(m => m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ")").ToArray(),
                candidatesSearched = HISTORICAL_REPLAY_METHOD_CANDIDATES,
            });
            if (candidateMethods.Count == 0) {
                _emit("warn", new { message = "No historical-replay method found on REngine. Fees will only accumulate from NEW fills made while connected.", searched = HISTORICAL_REPLAY_METHOD_CANDIDATES });
                return;
            }
            // For each account, candidates are tried in the order REngine reports them until one
            // Invoke succeeds. Unsupported shapes are skipped with continue, and a throwing Invoke
            // moves on to the next candidate.
            foreach (var kvp in _rc.AccountsRapi) {
                var info = kvp.Value; if (info == null) continue;
                var blank = new AccountInfo(info.FcmId, info.IbId, info.AccountId);
                bool any = false;
                foreach (var m in candidateMethods) {
                    if (any) break;
                    var ps = m.GetParameters();
                    try {
                        object[] args;
                        // Every supported shape takes an AccountInfo first: (account, context),
                        // (account) or (account, start, end, context). Types are compared by
                        // simple name, not by Type identity.
                        if (ps.Length == 2 && ps[0].ParameterType.Name == "AccountInfo") {
                            args = new object[] { blank, "PTR-Tracker-backfill" };
                        } else if (ps.Length == 1 && ps[0].ParameterType.Name == "AccountInfo") {
                            args = new object[] { blank };
                        } else if (ps.Length == 4 && ps[0].ParameterType.Name == "AccountInfo") {
                            // Last 7 days of history.
                            var dayStart = DateTime.UtcNow.Date;
                            // The range starts at UTC midnight seven days back and ends now.
                            // Called on day D at 15:00 UTC, it starts at D-7 00:00, about 7.6 days
                            // of history.
                            var startSsboe = dayStart.AddDays(-7);
                            var endSsboe = DateTime.UtcNow;
                            // Range params may be epoch seconds rather than DateTime.
                            var epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            // Epoch-second ints go in when the second parameter's type name is
                            // Int32, Int64 or UInt32; any other type receives the DateTime values.
                            int s32 = (int)(startSsboe - epochStart).TotalSeconds;
                            int e32 = (int)(endSsboe   - epochStart).TotalSeconds;
                            var pType = ps[1].ParameterType.Name;
                            if (pType == "Int32" || pType == "Int64" || pType == "UInt32") {
                                args = new object[] { blank, s32, e32, "PTR-Tracker-backfill" };
                            } else {
                                args = new object[] { blank, startSsboe, endSsboe, "PTR-Tracker-backfill" };
                            }
                        } else continue;
                        m.Invoke(_engine, args);
                        any = true;
                        _emit("debug", new { kind="historical-backfill-invoked", accountId = kvp.Key, method = m.Name, sig = ps.Select(p=>p.ParameterType.Name).ToArray() });
                    } catch (Exception e) {
                        _emit("debug", new { kind="historical-backfill-failed", accountId = kvp.Key, method = m.Name, detail = e.InnerException?.Message ?? e.Message });
                    }
                }
            }
        }

        /// <summary>
        /// Cancel every open order on a single account via
        /// REngine.cancelAllOrders with entry type "M" and a uniform user msg.
        /// </summary>
        public object CancelAllOrders(string accountId)
        {
            // Resolves the account from the cached AccountsRapi, so an id missing from the latest
            // AccountList throws instead of being sent. The result of the cancellation is not
            // awaited here.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);
            _engine.cancelAllOrders(info, "M", null, "PTR-Tracker");
            _emit("status", new { phase = "cancelAllOrders", accountId });
            return new { ok = true, accountId };
        }

        /// <summary>
        /// Place a single order on a Rithmic account.
        /// </summary>
        /// <remarks>
        /// The trade route is resolved from the TradeRoute / TradeRouteList
        /// callbacks; if none is known the route list is refreshed once before
        /// giving up. Duration defaults to DAY.
        /// </remarks>
        public object PlaceOrder(string accountId, string symbol, string exchange, string buySell, int qty, string orderType, double? price, double? triggerPrice, string duration, string entryType, string userMsg)
        {
            // All checks happen before any engine call. Missing text fields, qty <= 0, an unknown
            // account and a missing trade route all throw, and the price requirements are checked
            // per order type.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            if (string.IsNullOrEmpty(symbol))    throw new ArgumentException("symbol required");
            if (string.IsNullOrEmpty(exchange))  throw new ArgumentException("exchange required");
            if (string.IsNullOrEmpty(buySell))   throw new ArgumentException("buySell required");
            if (qty <= 0)                        throw new ArgumentException("qty must be > 0");
            if (string.IsNullOrEmpty(orderType)) throw new ArgumentException("orderType required");

            // Resolve account metadata from the cache the account callback maintains.
            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);

            // Resolve buy/sell to the Rithmic constant set.
            string rithmicSide;
            // BUY, SELL, SHORT and SS, trimmed and in any case, map to RAPI constants. Any other
            // value is passed through upper-cased, so " b " becomes "B".
            var sideUp = buySell.Trim().ToUpperInvariant();
            switch (sideUp)
            {
                case "BUY": rithmicSide = Constants.BUY_SELL_TYPE_BUY; break;
                case "SELL": rithmicSide = Constants.BUY_SELL_TYPE_SELL; break;
                case "SHORT": case "SS": rithmicSide = Constants.BUY_SELL_TYPE_SELL_SHORT; break;
                default: rithmicSide = sideUp; break;
            }

            // Duration defaults to the DAY constant; a given value is trimmed and upper-cased.
            // Entry type defaults to "M" and the user message to a fixed copier tag; given values
            // are used as they are.
            var dur = string.IsNullOrEmpty(duration) ? Constants.ORDER_DURATION_DAY : duration.Trim().ToUpperInvariant();
            var entry = string.IsNullOrEmpty(entryType) ? "M" : entryType;
            var msg = string.IsNullOrEmpty(userMsg) ? "PTR-Tracker copier" : userMsg;

            var tUp = orderType.Trim().ToUpperInvariant();

            // Trade route — populated when the TradeRouteList callback fires at login.
            // If missing, force a refresh and try once more before giving up.
            var trade = _rc?.LookupTradeRoute(info.FcmId, info.IbId, exchange);
            // One retry: request the route list, sleep 150 ms, then look again. A TradeRouteList
            // reply slower than that leaves the route empty, and the order is refused below.
            if (string.IsNullOrEmpty(trade)) {
                try { _engine.listTradeRoutes("PTR-Tracker"); } catch { }
                Thread.Sleep(150);
                trade = _rc?.LookupTradeRoute(info.FcmId, info.IbId, exchange);
            }
            // LookupTradeRoute falls back to any route of the account's FCM/IB, so this throws
            // only when no usable route for that pair has been stored.
            if (string.IsNullOrEmpty(trade)) {
                throw new InvalidOperationException(
                    "no trade route known for fcm=" + info.FcmId + " ib=" + info.IbId + " exchange=" + exchange +
                    " — try restarting the bridge");
            }

            // Dispatch on order type — one concrete order params class per order shape.
            if (tUp == "MKT" || tUp == "M" || tUp == "MARKET")
            {
                // Market orders carry no price. Any price or triggerPrice passed in is left out of
                // the order, but still echoed in the status event and the result.
                var order = new MarketOrderParams
                {
                    Account      = info,
                    Exchange     = exchange,
                    Symbol       = symbol,
                    BuySellType  = rithmicSide,
                    Qty          = qty,
                    TradeRoute   = trade,
                    Duration     = dur,
                    EntryType    = entry,
                    UserMsg      = msg,
                };
                _engine.sendOrder(order);
            }
            else if (tUp == "LMT" || tUp == "L" || tUp == "LIMIT")
            {
                // A NaN price is treated the same as a missing price.
                if (!price.HasValue || double.IsNaN(price.Value)) throw new ArgumentException("LMT order requires price");
                var order = new LimitOrderParams
                {
                    Account      = info,
                    Exchange     = exchange,
                    Symbol       = symbol,
                    BuySellType  = rithmicSide,
                    Qty          = qty,
                    Price        = price.Value,
                    TradeRoute   = trade,
                    Duration     = dur,
                    EntryType    = entry,
                    UserMsg      = msg,
                };
                _engine.sendOrder(order);
            }
            else if (tUp == "STP" || tUp == "STOP" || tUp == "STOPMARKET" || tUp == "STOP_MARKET")
            {
                // Stop-market needs only triggerPrice; price is not used.
                if (!triggerPrice.HasValue || double.IsNaN(triggerPrice.Value))
                    throw new ArgumentException("STP order requires triggerPrice");
                var order = new StopMarketOrderParams
                {
                    Account       = info,
                    Exchange      = exchange,
                    Symbol        = symbol,
                    BuySellType   = rithmicSide,
                    Qty           = qty,
                    TriggerPrice  = triggerPrice.Value,
                    TradeRoute    = trade,
                    Duration      = dur,
                    EntryType     = entry,
                    UserMsg       = msg,
                };
                _engine.sendOrder(order);
            }
            else if (tUp == "SL" || tUp == "STL" || tUp == "STOPLIMIT" || tUp == "STOP_LIMIT")
            {
                // Stop-limit needs both the limit price and the trigger price.
                if (!price.HasValue || double.IsNaN(price.Value)) throw new ArgumentException("STL order requires price");
                if (!triggerPrice.HasValue || double.IsNaN(triggerPrice.Value))
                    throw new ArgumentException("STL order requires triggerPrice");
                var order = new StopLimitOrderParams
                {
                    Account       = info,
                    Exchange      = exchange,
                    Symbol        = symbol,
                    BuySellType   = rithmicSide,
                    Qty           = qty,
                    Price         = price.Value,
                    TriggerPrice  = triggerPrice.Value,
                    TradeRoute    = trade,
                    Duration      = dur,
                    EntryType     = entry,
                    UserMsg       = msg,
                };
                _engine.sendOrder(order);
            }
            else throw new ArgumentException("unsupported orderType: " + orderType);

            // Emitted only after sendOrder returns. An exception from sendOrder reaches the caller
            // and no event is sent.
            _emit("status", new { phase = "placeOrder", accountId, symbol, exchange, side = rithmicSide, qty, orderType = tUp, price, triggerPrice, duration = dur });
            return new { ok = true, accountId, symbol, exchange, side = rithmicSide, qty, orderType = tUp, price, triggerPrice, duration = dur };
        }

        /// <summary>
        /// Cancel a single working order by its broker order number
        /// (entry type "M", no trade route, fire-and-forget context).
        /// </summary>
        public object CancelOrder(string accountId, string orderNum)
        {
            // Sent with entry type "M", no trade route, fixed user message and tag, and a null
            // context. orderNum is only checked for being non-empty.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            if (string.IsNullOrEmpty(orderNum))   throw new ArgumentException("orderNum required");
            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);
            // cancelOrder(Account, OrderNum, EntryType, TradeRoute, UserMsg, UserTag, context)
            _engine.cancelOrder(info, orderNum, "M", null, "PTR-Tracker", "PTR-Tracker", null);
            _emit("status", new { phase = "cancelOrder", accountId, orderNum });
            return new { ok = true, accountId, orderNum };
        }

        /// <summary>
        /// Modify an existing working order — price and/or trigger and/or
        /// quantity. The broker keeps the same order number.
        /// </summary>
        public object ModifyOrder(string accountId, string orderNum, string orderType,
                                  string symbol, string exchange, string buySell,
                                  double? price, double? triggerPrice, int? qty, string duration)
        {
            // Only limit, stop-market and stop-limit orders can be modified; market types throw.
            // The required fields go on the concrete params object and the optional ones through
            // applyCommon.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            if (string.IsNullOrEmpty(orderNum))  throw new ArgumentException("orderNum required");
            if (string.IsNullOrEmpty(orderType)) throw new ArgumentException("orderType required");

            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);

            var typeUp = orderType.Trim().ToUpperInvariant();
            var dur = string.IsNullOrEmpty(duration) ? Constants.ORDER_DURATION_DAY : duration.Trim().ToUpperInvariant();

            // Resolve the trade route when an exchange is given; refresh the
            // route list once if it isn't known yet.
            string tradeRoute = null;
            // The route is resolved only when an exchange is given, with the same single retry as
            // PlaceOrder. Unlike PlaceOrder, a route that is still missing does not throw; it is
            // just left unset.
            if (!string.IsNullOrEmpty(exchange)) {
                tradeRoute = _rc?.LookupTradeRoute(info.FcmId, info.IbId, exchange);
                if (string.IsNullOrEmpty(tradeRoute)) {
                    try { _engine.listTradeRoutes("PTR-Tracker"); } catch { }
                    Thread.Sleep(150);
                    tradeRoute = _rc?.LookupTradeRoute(info.FcmId, info.IbId, exchange);
                }
            }

            string rithmicSide = null;
            // Also accepts B and S here. Unknown text leaves rithmicSide null, which applyCommon
            // then skips.
            if (!string.IsNullOrEmpty(buySell)) {
                var s = buySell.Trim().ToUpperInvariant();
                if (s == "BUY" || s == "B") rithmicSide = Constants.BUY_SELL_TYPE_BUY;
                else if (s == "SELL" || s == "S") rithmicSide = Constants.BUY_SELL_TYPE_SELL;
                else if (s == "SHORT" || s == "SS") rithmicSide = Constants.BUY_SELL_TYPE_SELL_SHORT;
            }

            // Sets the shared fields by reflection, so one helper serves all three modify params
            // classes.
            void applyCommon(object ex) {
                // Reflection setter — skips null / empty values and properties
                // the concrete modify params class doesn't expose.
                void trySet(object o, string prop, object v) {
                    // Null and empty values are skipped, so omitted arguments keep the params
                    // object's own values. A property that is missing, read-only or rejects the
                    // value is ignored silently.
                    if (v == null) return;
                    if (v is string s && string.IsNullOrEmpty(s)) return;
                    try {
                        var pi = o.GetType().GetProperty(prop);
                        if (pi != null && pi.CanWrite) pi.SetValue(o, v);
                    } catch { }
                }
                trySet(ex, "Exchange",   exchange);
                trySet(ex, "Symbol",     symbol);
                trySet(ex, "BuySellType", rithmicSide);
                trySet(ex, "Duration",   dur);
                trySet(ex, "TradeRoute", tradeRoute);
                // Modify is always entered manual ("M").
                trySet(ex, "EntryType",  "M");
                // Qty is set only when positive; null, 0 or a negative value keeps the default.
                if (qty.HasValue && qty.Value > 0) trySet(ex, "Qty", qty.Value);
            }

            if (typeUp == "LMT" || typeUp == "L" || typeUp == "LIMIT")
            {
                if (!price.HasValue || double.IsNaN(price.Value)) throw new ArgumentException("LMT modify requires price");
                var order = new ModifyLimitOrderParams
                {
                    Account   = info,
                    OrderNum  = orderNum,
                    Price     = price.Value,
                };
                applyCommon(order);
                _engine.modifyOrder(order);
            }
            else if (typeUp == "STP" || typeUp == "STOP" || typeUp == "STOPMARKET" || typeUp == "STOP_MARKET")
            {
                if (!triggerPrice.HasValue || double.IsNaN(triggerPrice.Value)) throw new ArgumentException("STP modify requires triggerPrice");
                var order = new ModifyStopMarketOrderParams
                {
                    Account       = info,
                    OrderNum      = orderNum,
                    TriggerPrice  = triggerPrice.Value,
                };
                applyCommon(order);
                _engine.modifyOrder(order);
            }
            else if (typeUp == "SL" || typeUp == "STL" || typeUp == "STOPLIMIT" || typeUp == "STOP_LIMIT")
            {
                if (!price.HasValue || double.IsNaN(price.Value)) throw new ArgumentException("STL modify requires price");
                if (!triggerPrice.HasValue || double.IsNaN(triggerPrice.Value)) throw new ArgumentException("STL modify requires triggerPrice");
                var order = new ModifyStopLimitOrderParams
                {
                    Account       = info,
                    OrderNum      = orderNum,
                    Price         = price.Value,
                    TriggerPrice  = triggerPrice.Value,
                };
                applyCommon(order);
                _engine.modifyOrder(order);
            }
            else throw new ArgumentException("unsupported orderType for modify: " + orderType);

            _emit("status", new { phase = "modifyOrder", accountId, orderNum, orderType = typeUp, price, triggerPrice, qty });
            return new { ok = true, accountId, orderNum, orderType = typeUp, price, triggerPrice, qty };
        }

        /// <summary>
        /// Flatten a single Rithmic account's position in the requested product
        /// via <c>REngine.exitPosition()</c> — Rithmic works out the net and
        /// submits the offsetting leg.
        /// </summary>
        /// <remarks>
        /// exitPosition is fire-and-forget at the REngine layer; callers should
        /// watch the account's position to confirm the flatten.
        /// </remarks>
        public object ExitPosition(string accountId, string exchange, string symbol)
        {
            // exchange and symbol are not checked here and reach exitPosition as given, with entry
            // type "M", fixed user text and tag, and null for the remaining arguments.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);
            _engine.exitPosition(info, exchange, symbol, "M", null, null,
                                 "PTR-Tracker risk lockout flatten", "PTR-Tracker", null);
            _emit("status", new { phase = "exitPosition", accountId, exchange, symbol });
            return new { ok = true, accountId, exchange, symbol };
        }

        public void Dispose()
        {
            // Calls Disconnect at most once and swallows any exception from it.
            if (_disposed) return;
            _disposed = true;
            try { Disconnect(); } catch { }
        }

        // Candidate names of the per-account PnL subscribe method across RAPI .NET builds.
        private static readonly string[] _PNL_METHOD_CANDIDATES = new[]
        {
            "subscribePnLUpdates",
            "subscribePnL",
            "subscribePnl",
            "subscribePnlUpdates",
            "subscribeAccount",
        };

        // Candidate names of a historical fill / order replay method on REngine.
        private static readonly string[] HISTORICAL_REPLAY_METHOD_CANDIDATES = new[]
        {
            "replayExecutions",
            "replayHistoricalExecutions",
            "replayHistory",
            "replayOrders",
            "replayOrderHistory",
            "replayFills",
            "replayHistoricalOrders",
        };

        /// <summary>
        /// Polls the predicate every 100 ms on the calling thread and returns whether it held
        /// before the deadline. The predicate is tested before any sleep, so a true condition
        /// returns at once; with 5000 ms it sleeps about 50 times before giving up.
        /// </summary>
        private static bool WaitFor(Func<bool> pred, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!pred())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        // ─── Plumbing helpers ────────────────────────────────────
        private static readonly ConcurrentDictionary<string, ManualResetEventSlim> _replayWaiters =
            new ConcurrentDictionary<string, ManualResetEventSlim>();
        /// <summary>
        /// One event per account id, created on first use and kept for the life of the process
        /// because the dictionary is static. A null id maps to the empty-string key.
        /// </summary>
        private static ManualResetEventSlim ReplayWaiter(string accountId) => _replayWaiters.GetOrAdd(accountId ?? "", _ => new ManualResetEventSlim(false));
        /// <summary>
        /// Sets the account's event only when a waiter already exists, so replies for accounts
        /// never replayed through ReplayOpenOrders have no effect. Null or empty ids do nothing.
        /// </summary>
        internal static void SignalReplayReply(string accountId) { if (!string.IsNullOrEmpty(accountId) && _replayWaiters.TryGetValue(accountId, out var w)) w.Set(); }

        /// <summary>
        /// Expects exactly "host:port"; anything else, including IPv6 literals with extra colons,
        /// returns false. A connect not finished within timeoutMs, or any exception such as a
        /// refused connection, also counts as not listening.
        /// </summary>
        private static bool IsTcpEndpointListening(string hostPort, int timeoutMs)
        {
            try {
                var parts = (hostPort ?? "").Split(':');
                if (parts.Length != 2) return false;
                if (!int.TryParse(parts[1], out var port)) return false;
                // fresh TcpClient per call; Using ensures close
                using (var c = new System.Net.Sockets.TcpClient()) {
                    var r = c.BeginConnect(parts[0], port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    c.EndConnect(r);
                    return c.Connected;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Adds the value of an RpCode or ErrorCode property when the exception type has one, found
        /// by reflection. Inner exceptions are not included.
        /// </summary>
        private static string DescribeEx(Exception ex)
        {
            if (ex == null) return "(null)";
            var sb = new StringBuilder();
            sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
            try {
                var rp = ex.GetType().GetProperty("RpCode") ?? ex.GetType().GetProperty("ErrorCode");
                if (rp != null) sb.Append(" rpCode=").Append(rp.GetValue(ex));
            } catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Request the broker to replay all currently-open orders for an
        /// account via <c>REngine.replayOpenOrders(Account, context)</c>.
        /// The SDK answers with an <c>OpenOrderReplay</c> callback. With
        /// PTR_REPLAY_FULL=1 the worker also replays all orders and today's
        /// historical orders. Runs on a worker thread, one replay at a time.
        /// </summary>
        public object ReplayOpenOrders(string accountId)
        {
            // Returns at once; the replay runs on a thread-pool worker. The result shows queued
            // true when a worker started, or alreadyInFlight when an earlier replay for the
            // account is still registered.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            var acct = _rc?.LookupAccount(accountId);
            if (acct == null) throw new InvalidOperationException("unknown account: " + accountId);

            // Per-account "replay in flight" guard: skip while a prior replay is
            // still running, unless it started more than 2 minutes ago.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // TryAdd claims the account atomically. A later caller takes over only if the
            // registered start is more than 120000 ms old: an entry from 130 s ago is replaced,
            // one from 60 s ago is not. The worker's finally removes the entry.
            bool shouldRun = _orderReplayInFlight.TryAdd(accountId, nowMs);
            if (!shouldRun) {
                if (_orderReplayInFlight.TryGetValue(accountId, out var prev) && (nowMs - prev) > 120_000L) {
                    _orderReplayInFlight[accountId] = nowMs;
                    shouldRun = true;
                    _emit("debug", new { kind="order-replay-kick", accountId, skippedInflight = true, staleMs = nowMs - prev });
                }
            }
            if (shouldRun) {
                _emit("debug", new { kind="order-replay-kick", accountId, skippedInflight = true });
                // Each worker holds _replaySerial for its whole run, so replays for different
                // accounts queue up instead of running in parallel.
                ThreadPool.QueueUserWorkItem(_ => {
                    long t0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    _replaySerial.Wait();
                    try {
                        var tsReady = _rc != null && _rc.LoggedIntoTs;
                        Console.Error.WriteLine($"[ORDDIAG] replayOpenOrders begin acct={accountId} loggedIntoTs={tsReady}");
                        try { _engine.subscribeOrder(acct); }
                        catch (Exception e) { _emit("warn", new { message = "replay-subscribeOrder failed", accountId, detail = e.Message }); Console.Error.WriteLine($"[ORDDIAG] subscribeOrder THREW acct={accountId} : " + DescribeEx(e)); }
                        // The waiter is reset just before each request, so only a reply arriving
                        // after the reset releases the wait. OpenOrderReplay and OrderReplay both
                        // call SignalReplayReply for the account.
                        var w0 = ReplayWaiter(accountId); w0.Reset();
                        long c0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // A throw from replayOpenOrders is rethrown to the outer catch, which
                        // skips the optional full replays.
                        try { _engine.replayOpenOrders(acct, "PTR-Tracker"); }
                        catch (Exception e) { Console.Error.WriteLine($"[ORDDIAG] replayOpenOrders THREW acct={accountId} : " + DescribeEx(e)); throw; }
                        // A missing reply is only logged, and the worker continues after 2500 ms.
                        bool gotOpen = w0.Wait(REPLAY_REPLY_WAIT_MS);
                        Console.Error.WriteLine($"[ORDDIAG] replayOpenOrders reply={(gotOpen?"YES":"TIMEOUT(no callback)")} acct={accountId} ms={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - c0}");

                        // replayAllOrders returns filled/cancelled orders too (replayOpenOrders only working ones).
                        // Gated on PTR_REPLAY_FULL=1 because of the replay volume.

                        bool wantFull = string.Equals(Environment.GetEnvironmentVariable("PTR_REPLAY_FULL"), "1", StringComparison.Ordinal);
                        // w1 and w2 are the same event object as w0, because ReplayWaiter returns
                        // the cached instance. Each reset discards any signal left over from the
                        // previous step.
                        var w1 = ReplayWaiter(accountId); w1.Reset();
                        long c1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        bool sentAll = false;
                        if (wantFull) {
                            try { _engine.replayAllOrders(acct, 0, 0, "PTR-Tracker"); sentAll = true; }
                            catch (Exception e) { _emit("warn", new { message = "replayAllOrders failed", accountId, detail = e.Message }); Console.Error.WriteLine($"[ORDDIAG] replayAllOrders THREW acct={accountId} : " + DescribeEx(e)); }
                            if (sentAll) {
                                bool gotReplay = w1.Wait(REPLAY_REPLY_WAIT_MS);
                                Console.Error.WriteLine($"[ORDDIAG] replayAllOrders reply={(gotReplay?"YES":"TIMEOUT(no callback)")} acct={accountId} ms={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - c1}");
                            }
                        }


                        // replayHistoricalOrders: gated on wantFull too; date arg is CCYYMMDD.
                        string today = DateTime.Now.ToString("yyyyMMdd");
                        // today uses the machine's local date formatted yyyyMMdd.
                        var w2 = ReplayWaiter(accountId); w2.Reset();
                        bool sentHist = false;
                        if (wantFull) {
                            try { _engine.replayHistoricalOrders(acct, today, "PTR-Tracker"); sentHist = true; }
                            catch (Exception e) { _emit("warn", new { message = "replayHistoricalOrders failed", accountId, today, detail = e.Message }); Console.Error.WriteLine($"[ORDDIAG] replayHistoricalOrders THREW acct={accountId} : " + DescribeEx(e)); }
                        }
                        // The historical wait happens only when the request was sent, and its
                        // outcome is not logged.
                        if (sentHist) { w2.Wait(REPLAY_REPLY_WAIT_MS); }

                        _emit("debug", new { kind="order-replay-rpc-done", accountId, tsReady, calls = "replayOpenOrders+replayAllOrders+replayHistoricalOrders", today, totalMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - t0 });
                    } catch (Exception e) {
                        _emit("warn", new { message = "replayOpenOrders failed", accountId, detail = e.Message, elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - t0 });
                        Console.Error.WriteLine($"[ORDDIAG] replay worker FAILED acct={accountId} : " + DescribeEx(e));
                    } finally { _orderReplayInFlight.TryRemove(accountId, out long _); try { _replaySerial.Release(); } catch { } }
                });
                return new { ok = true, accountId, queued = true };
            }
            return new { ok = true, accountId, queued = false, alreadyInFlight = true };
        }

        /// <summary>
        /// Subscribe to the order routing + fill stream for a single account
        /// via <c>REngine.subscribeOrder()</c>. Best-effort.
        /// </summary>
        public object SubscribeOrder(string accountId)
        {
            // Engine exceptions are swallowed, so the result is ok whenever the account id is
            // known, whether or not the subscription went through.
            if (_engine == null) throw new InvalidOperationException("not connected");
            if (string.IsNullOrEmpty(accountId)) throw new ArgumentException("accountId required");
            var info = _rc?.LookupAccount(accountId);
            if (info == null) throw new InvalidOperationException("unknown account: " + accountId);
            try { _engine.subscribeOrder(info); } catch { /* best-effort */ }
            return new { ok = true, accountId };
        }

        /// <summary>Admin-connection callbacks — forwards alerts.</summary>
        private sealed class AdmCb : AdmCallbacks
        {
            private readonly EventEmitter _emit;

            public AdmCb(EventEmitter emit)
            {
                _emit = emit;
            }

            /// <summary>
            /// Admin alerts are forwarded with only their type and response code; no login state is
            /// tracked here.
            /// </summary>
            public override void Alert(AlertInfo info)
            {
                _emit("admAlert", new { type = info.AlertType.ToString(), rpCode = info.RpCode });
            }
        }

        /// <summary>
        /// Session callbacks: tracks plant login state, the account roster,
        /// trade routes, order book and fees, and forwards every market-data,
        /// PnL and order event to the host.
        /// </summary>
        private sealed class RCb : RCallbacks
        {
            private readonly EventEmitter _emit;

            /// <summary>
            /// Set to InProgress by Connect and moved to LoggedIn or Failed by Alert, while Connect
            /// polls it from another thread.
            /// </summary>
            public LoginPhase RepositoryStatus;
            /// <summary>
            /// AgreementList sets this flag and recomputes the count; Connect waits on the flag and
            /// then reads the count.
            /// </summary>
            public bool ReceivedAgreementList;
            public int UnacceptedMandatoryAgreementCount;
            /// <summary>
            /// Plant login flags. Alert sets them on LoginComplete and clears the trading, PnL and
            /// MD flags on a broken or closed connection; nothing here clears the history flag.
            /// </summary>
            public bool LoggedIntoMd;
            public bool LoggedIntoTs;
            public bool LoggedIntoPnl;
            public bool LoggedIntoIh;
            /// <summary>
            /// Incremented at the start of every AccountList callback; RefreshAccounts compares it
            /// before and after its request to detect a reply.
            /// </summary>
            public int AccountListVersion;
            /// <summary>
            /// Raised by one for each PnlUpdate and by the row count for each PnlReplay;
            /// EmitPnlStats turns the totals into per-minute deltas.
            /// </summary>
            public long PnlUpdateCount;
            public long PnlReplayCount;
            /// <summary>
            /// Set by Connect once the engine exists, and read when the trading plant logs in to
            /// queue getUserProfile.
            /// </summary>
            public REngine EngineForProfile;

            /// <summary>
            /// One-shot flags for the property dumps, so each dump type appears once per RCb, that
            /// is once per connection.
            /// </summary>
            private bool _dumpedAccountSubProps;
            private bool _dumpedPnlInfoProps;
            private bool _dumpedFillReportProps;
            private bool _dumpedExecutionReplayProps;
            private bool _dumpedOrderReplayProps;
            private bool _dumpedTradeRouteProps;
            private bool _dumpedTradeRouteListProps;
            private bool _dumpedSodProps;

            /// <summary>
            /// DTOs for the host, rebuilt on each AccountList; RithmicSession.Accounts copies the
            /// list under the session lock.
            /// </summary>
            public readonly List<AccountInfoDto> Accounts = new List<AccountInfoDto>();
            /// <summary>
            /// The RAPI account objects are keyed by account id. They are replaced on every
            /// AccountList callback and used for all order and PnL calls. The refresh timers
            /// enumerate it while that callback rebuilds it, hence the concurrent dictionary.
            /// </summary>
            public readonly ConcurrentDictionary<string, AccountInfo> AccountsRapi = new ConcurrentDictionary<string, AccountInfo>();
            /// <summary>Trade routes keyed "fcm|ib|exchange".</summary>
            public readonly Dictionary<string, string> TradeRoutes = new Dictionary<string, string>();
            /// <summary>
            /// Account ids that a PnL row reported with a non-zero position; only the keys are
            /// read. RepullExecutionsForOpenPositions iterates it.
            /// </summary>
            public readonly ConcurrentDictionary<string, byte> AccountsWithPosition = new ConcurrentDictionary<string, byte>();
            /// <summary>Account id → unix ms until which the fast PnL refresh covers it.</summary>
            public readonly ConcurrentDictionary<string, long> PnlHotUntilMs = new ConcurrentDictionary<string, long>();
            /// <summary>
            /// Depth books per symbol, case-insensitive, guarded by locking the dictionary itself;
            /// Book instances are touched only inside that lock.
            /// </summary>
            private readonly Dictionary<string, Book> _books = new Dictionary<string, Book>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys account|symbol|buyWorking|sellWorking already printed by the working-quantity
            /// diagnostic.
            /// </summary>
            private readonly ConcurrentDictionary<string, bool> _workingQtySeen = new ConcurrentDictionary<string, bool>();
            /// <summary>
            /// Running commission and fee totals per account for this connection, fed by FillReport
            /// and by replay rows after the FirstFeeSight check; they start empty on each Connect.
            /// </summary>
            public readonly Dictionary<string, double> CommissionByAccount = new Dictionary<string, double>();
            public readonly Dictionary<string, double> FeesByAccount = new Dictionary<string, double>();
            /// <summary>
            /// Fills and replayed rows whose fees are already in the totals, keyed by account, order
            /// number, time, size and price. Replays repeat rows, and each counts only once.
            /// </summary>
            private readonly ConcurrentDictionary<string, bool> _feesCounted = new ConcurrentDictionary<string, bool>();
            /// <summary>
            /// Keys "via|account" whose raw replay properties have already been printed, so each
            /// account gets one raw dump per replay kind.
            /// </summary>
            private readonly ConcurrentDictionary<string, bool> _dumpedReplayRaw = new ConcurrentDictionary<string, bool>();

            public RCb(EventEmitter emit)
            {
                _emit = emit;
            }

            /// <summary>Exact "fcm|ib|exchange" match first, otherwise any route for the FCM/IB.</summary>
            public string LookupTradeRoute(string fcm, string ib, string exchange)
            {
                // With routes {"F1|I1|EX1": "R1"}, (F1, I1, EX1) finds R1 directly, (F1, I1, EX2)
                // finds R1 through the prefix scan, and (F1, I2, EX1) gives null. With several
                // routes under one prefix, the first one the Dictionary enumerates is returned.
                if (string.IsNullOrEmpty(fcm) || string.IsNullOrEmpty(ib)) return null;
                if (TradeRoutes.TryGetValue(fcm + "|" + ib + "|" + exchange, out var route)) return route;
                string prefix = fcm + "|" + ib + "|";
                foreach (var kv in TradeRoutes)
                {
                    if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) return kv.Value;
                }
                return null;
            }

            public AccountInfo LookupAccount(string accountId)
            {
                if (string.IsNullOrEmpty(accountId)) return null;
                if (!AccountsRapi.TryGetValue(accountId, out var info)) return null;
                return info;
            }

            /// <summary>
            /// Every alert is forwarded and printed first, then login state is updated.
            /// LoginComplete sets the plant's flag, LoginFailed matters only for the repository,
            /// and a broken or closed connection on a logged-in plant clears its flag and emits
            /// sessionInvalidated.
            /// </summary>
            public override void Alert(AlertInfo info)
            {
                string type = info.AlertType.ToString();
                ConnectionId conn = info.ConnectionId;
                _emit("alert", new { type, plant = conn.ToString(), message = info.Message, rpCode = info.RpCode });
                try {
                    Console.Error.WriteLine("[ALERT] plant=" + conn + " type=" + type + " code=" + info.RpCode + " msg=" + info.Message);
                } catch { }

                if (info.AlertType == AlertType.LoginComplete)
                {
                    // Repository and MD return early; trading, PnL and history fall through to the
                    // end with no further work.
                    if (conn == ConnectionId.Repository) { RepositoryStatus = LoginPhase.LoggedIn; return; }
                    if (conn == ConnectionId.MarketData) { LoggedIntoMd = true; return; }
                    if (conn == ConnectionId.TradingSystem)
                    {
                        LoggedIntoTs = true;
                        try {
                            var eng = EngineForProfile;
                            if (eng != null) {
                                // getUserProfile is queued on the thread pool instead of being
                                // called inside the callback; its answer arrives in UserProfile.
                                ThreadPool.QueueUserWorkItem(_ => {
                                    try { eng.getUserProfile(ConnectionId.TradingSystem, "PTR-Tracker"); }
                                    catch (Exception e) { Console.Error.WriteLine("[PROFILE] getUserProfile failed: " + e.Message); }
                                });
                            }
                        } catch { }
                    }
                    else if (conn == ConnectionId.PnL) { LoggedIntoPnl = true; }
                    else if (conn == ConnectionId.History) { LoggedIntoIh = true; }
                }
                else if (info.AlertType == AlertType.LoginFailed)
                {
                    if (conn == ConnectionId.Repository) RepositoryStatus = LoginPhase.Failed;
                }
                else if (info.AlertType == AlertType.ConnectionBroken || info.AlertType == AlertType.ConnectionClosed)
                {
                    // This MD warning goes out on every broken or closed MD alert, even when MD
                    // was never logged in; sessionInvalidated below requires a prior login.
                    if (conn == ConnectionId.MarketData)
                    {
                        try {
                            Console.Error.WriteLine("[MD] market data connection " + type + ": R|API+ will drop order lines (LineUpdate / order replays with rows) on this session until it is reconnected WITHOUT the plug-in MD endpoint");
                        } catch { }
                        _emit("warn", new { message = "market data connection " + type + "; order lines will not be delivered on this session until reconnect", plant = conn.ToString() });
                    }
                    // Only trading, PnL and MD are covered, so repository or history disconnects
                    // never emit sessionInvalidated. Since the flag is cleared, a repeated alert
                    // for the same plant emits nothing more.
                    bool wasLoggedIn = (conn == ConnectionId.TradingSystem && LoggedIntoTs)
                        || (conn == ConnectionId.PnL && LoggedIntoPnl)
                        || (conn == ConnectionId.MarketData && LoggedIntoMd);
                    if (wasLoggedIn)
                    {
                        if (conn == ConnectionId.TradingSystem) LoggedIntoTs = false;
                        if (conn == ConnectionId.PnL) LoggedIntoPnl = false;
                        if (conn == ConnectionId.MarketData) LoggedIntoMd = false;
                        _emit("sessionInvalidated", new {
                            plant = conn.ToString(),
                            type,
                            message = info.Message,
                            reason = "concurrent R|API+ session (another app logged in as same user)",
                        });
                    }
                }
            }

            /// <summary>
            /// The count is rebuilt from zero on each callback. An agreement counts when Mandatory
            /// is true, Status is exactly "active" and EndUserAcceptanceStatus is not exactly
            /// "accepted"; both comparisons are case-sensitive.
            /// </summary>
            public override void AgreementList(AgreementListInfo info)
            {
                ReceivedAgreementList = true;
                UnacceptedMandatoryAgreementCount = 0;
                foreach (AgreementInfo agreement in info.Agreements)
                {
                    bool mandatory = agreement.Mandatory;
                    bool accepted = agreement.EndUserAcceptanceStatus == "accepted";
                    bool active = agreement.Status == "active";
                    if (mandatory && active && !accepted) UnacceptedMandatoryAgreementCount++;
                }
                _emit("agreements", new { total = info.Agreements.Count, unacceptedMandatory = UnacceptedMandatoryAgreementCount });
            }

            /// <summary>
            /// Bumps the version first, then clears and refills both Accounts and AccountsRapi from
            /// this reply, so accounts absent from it disappear from both.
            /// </summary>
            public override void AccountList(AccountListInfo info)
            {
                Interlocked.Increment(ref AccountListVersion);
                Accounts.Clear();
                AccountsRapi.Clear();
                foreach (AccountInfo account in info.Accounts)
                {
                    // Balance and PnL are looked up by candidate property names in order and
                    // unwrapped from RAPI optional wrappers; a missing or unset value gives null,
                    // not 0.
                    double? balance = ReadDoubleProp(account, "AccountBalance", "Balance");
                    double? openPnl = ReadDoubleProp(account, "OpenPnl", "OpenPnL");
                    double? closedPnl = ReadDoubleProp(account, "ClosedPnl", "ClosedPnL", "RealizedPnL", "DayPnL");
                    // The first candidate property with non-empty text wins; a null
                    // AutoLiquidateInfo gives null.
                    string autoLiq = ReadStringPropDeep(account?.AutoLiquidateInfo,
                        "Status", "TriggerStatus", "AutoLiquidateTriggerStatus", "AutoLiquidateStatus",
                        "AutoLiquidationStatus", "AutoLiquidationStatusText", "TriggerStatusText",
                        "StatusText", "State", "LiquidationStatus", "Text");
                    double? minBalance = ReadDoubleProp(account?.RmsInfo,
                        "MinAccountBalance", "MinimumAccountBalance", "MinBalance", "MinimumBalance", "MinAcctBalance", "MinAcctBal");
                    string rmsStatus = account?.RmsInfo?.Status;
                    // CombinedStatus joins the parts: with RMS status only it is "rms=X", with
                    // both it is "rms=X | autoLiq=Y", and with neither it is an empty string.
                    string combined = (!string.IsNullOrEmpty(rmsStatus) ? "rms=" + rmsStatus : "")
                        + (!string.IsNullOrEmpty(rmsStatus) && !string.IsNullOrEmpty(autoLiq) ? " | " : "")
                        + (!string.IsNullOrEmpty(autoLiq) ? "autoLiq=" + autoLiq : "");
                    Accounts.Add(new AccountInfoDto
                    {
                        AccountId = account.AccountId,
                        Name = account.AccountName,
                        Fcm = account.FcmId,
                        Ib = account.IbId,
                        Currency = account.RmsInfo?.Currency,
                        Status = rmsStatus,
                        AutoLiquidateStatus = autoLiq,
                        CombinedStatus = combined,
                        LossLimit = UnwrapDouble(account.RmsInfo?.LossLimit),
                        BuyLimit = UnwrapDouble(account.RmsInfo?.BuyLimit),
                        SellLimit = UnwrapDouble(account.RmsInfo?.SellLimit),
                        AccountBalance = balance,
                        MinAccountBalance = minBalance,
                        OpenPnl = openPnl,
                        ClosedPnl = closedPnl,
                    });
                    // Accounts with an empty id still get a DTO but are not stored in
                    // AccountsRapi, so order and PnL calls cannot target them.
                    if (!string.IsNullOrEmpty(account.AccountId)) AccountsRapi[account.AccountId] = account;
                }
                // The sub-object dump uses the first account of the first non-empty AccountList on
                // this connection.
                if (!_dumpedAccountSubProps && info.Accounts.Count > 0)
                {
                    _dumpedAccountSubProps = true;
                    DumpAccountSubObjects(info.Accounts[0]);
                }
                _emit("accounts", new { accounts = Accounts.ToArray() });
            }

            /// <summary>
            /// Returns the ToString text of the first candidate property that exists, can be read
            /// and gives non-empty text, otherwise null.
            /// </summary>
            private static string ReadStringPropDeep(object obj, params string[] candidates)
            {
                if (obj == null) return null;
                var type = obj.GetType();
                foreach (var name in candidates)
                {
                    var prop = type.GetProperty(name);
                    if (prop == null) continue;
                    object val;
                    try { val = prop.GetValue(obj); } catch { continue; }
                    if (val == null) continue;
                    var text = val.ToString();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
                return null;
            }

            /// <summary>
            /// Returns the first public string property whose value contains needle, compared in
            /// lower case. Non-string and indexed properties are skipped, and any reflection
            /// failure gives null.
            /// </summary>
            private static string ScanStringPropsContaining(object obj, string needle)
            {
                if (obj == null || string.IsNullOrEmpty(needle)) return null;
                string lowerNeedle = needle.ToLowerInvariant();
                try {
                    foreach (var prop in obj.GetType().GetProperties())
                    {
                        if (prop.GetIndexParameters().Length > 0 || prop.PropertyType != typeof(string)) continue;
                        object val;
                        try { val = prop.GetValue(obj); } catch { continue; }
                        var text = val as string;
                        if (!string.IsNullOrEmpty(text) && text.ToLowerInvariant().Contains(lowerNeedle)) return text;
                    }
                } catch { }
                return null;
            }

            /// <summary>
            /// Dumps RmsInfo and AutoLiquidateInfo of one sample account. A missing sub-object gets
            /// a "null" note, and values pass through Unwrap and are cut to 120 characters.
            /// </summary>
            private void DumpAccountSubObjects(AccountInfo sample)
            {
                if (sample == null) return;
                Action<string, object> dump = (label, sub) => {
                    if (sub == null) {
                        _emit("debug", new { message = label + " is null" });
                        return;
                    }
                    try {
                        var props = new List<string>();
                        foreach (var pinfo in sub.GetType().GetProperties())
                        {
                            if (pinfo.GetIndexParameters().Length > 0) continue;
                            object val;
                            try { val = pinfo.GetValue(sub); }
                            catch (Exception) { val = "<unreadable>"; }
                            var display = Unwrap(val)?.ToString() ?? "null";
                            if (display.Length > 120) display = display.Substring(0, 120) + "…";
                            props.Add($"{pinfo.PropertyType.Name} {pinfo.Name} = {display}");
                        }
                        _emit("debug", new { kind = label + " properties", accountId = sample.AccountId, props = props.ToArray() });
                        Console.Error.WriteLine($"[diag] {label} for {sample.AccountId} ({props.Count}):");
                        foreach (var s in props) Console.Error.WriteLine("  - " + s);
                    } catch (Exception e) {
                        _emit("warn", new { message = label + " dump failed: " + e.Message });
                    }
                };
                dump("RmsInfo", sample.RmsInfo);
                dump("AutoLiquidateInfo", sample.AutoLiquidateInfo);
            }

            /// <summary>
            /// Tries the names in order and returns the first value that converts to a double.
            /// Unknown names, unreadable properties, unset wrappers and non-numeric values are all
            /// skipped.
            /// </summary>
            private static double? ReadDoubleProp(object obj, params string[] names)
            {
                if (obj == null) return null;
                var type = obj.GetType();
                foreach (var name in names)
                {
                    var prop = type.GetProperty(name);
                    if (prop == null) continue;
                    object val;
                    try { val = prop.GetValue(obj); } catch { continue; }
                    var d = UnwrapDouble(val);
                    if (d.HasValue) return d;
                }
                return null;
            }

            /// <summary>Unwraps RAPI optional wrappers (Use/HasValue + Value) and converts to double.</summary>
            private static double? UnwrapDouble(object v)
            {
                if (v == null) return null;
                var type = v.GetType();
                var useProp = type.GetProperty("Use");
                var hasValueProp = type.GetProperty("HasValue");
                var valueProp = type.GetProperty("Value");
                var flagProp = useProp ?? hasValueProp;
                if (flagProp != null && valueProp != null)
                {
                    try {
                        if (flagProp.GetValue(v) is bool set && !set) return null;
                        v = valueProp.GetValue(v);
                        if (v == null) return null;
                    } catch { return null; }
                }
                try { return Convert.ToDouble(v); }
                catch { return null; }
            }

            public override void TradePrint(TradeInfo info)
            {
                _emit("trade", new { symbol = info.Symbol, exchange = info.Exchange, price = info.Price, size = info.Size, aggressorSide = info.AggressorSide, ssboe = info.Ssboe });
            }

            public override void BestBidQuote(BidInfo info)
            {
                _emit("bid", new { symbol = info.Symbol, price = info.Price, size = info.Size });
            }

            public override void BestAskQuote(AskInfo info)
            {
                _emit("ask", new { symbol = info.Symbol, price = info.Price, size = info.Size });
            }

            /// <summary>
            /// Turns NaN and infinities into null so emitted payloads hold only finite numbers;
            /// double.NaN gives null and 12.25 stays 12.25.
            /// </summary>
            private static double? FinOrNull(double v)
            {
                if (!double.IsNaN(v) && !double.IsInfinity(v)) return v;
                return null;
            }

            /// <summary>
            /// Aggressor volumes are included only when their flag properties are true, otherwise
            /// null.
            /// </summary>
            public override void Bar(BarInfo info)
            {
                try {
                    _emit("bar", new {
                        reqId = info.Context as string,
                        symbol = info.Symbol,
                        exchange = info.Exchange,
                        type = info.Type.ToString(),
                        startSsboe = info.StartSsboe,
                        endSsboe = info.EndSsboe,
                        open = FinOrNull(info.OpenPrice),
                        high = FinOrNull(info.HighPrice),
                        low = FinOrNull(info.LowPrice),
                        close = FinOrNull(info.ClosePrice),
                        volume = info.Volume,
                        settlement = FinOrNull(info.SettlementPrice),
                        date = info.SpecifiedDate,
                        buyVolume = info.BuyerAsAggressorVolumeFlag ? info.BuyerAsAggressorVolume : (long?)null,
                        sellVolume = info.SellerAsAggressorVolumeFlag ? info.SellerAsAggressorVolume : (long?)null,
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = "Bar emit failed: " + e.Message });
                }
            }

            /// <summary>
            /// Marks the end of a ReplayBars request; reqId is the Context set there.
            /// </summary>
            public override void BarReplay(BarReplayInfo info)
            {
                try {
                    _emit("barReplayEnd", new { reqId = info.Context as string, symbol = info.Symbol, exchange = info.Exchange, rpCode = info.RpCode });
                } catch (Exception e) {
                    _emit("warn", new { message = "BarReplay emit failed: " + e.Message });
                }
            }

            public override void SettlementPrice(SettlementPriceInfo info)
            {
                try {
                    _emit("settlement", new { symbol = info.Symbol, exchange = info.Exchange, price = FinOrNull(info.Price), date = info.Date, priceType = info.PriceType, ssboe = info.Ssboe });
                } catch (Exception e) {
                    _emit("warn", new { message = "SettlementPrice emit failed: " + e.Message });
                }
            }

            /// <summary>
            /// Drops the cached book for the symbol whatever its exchange, since books are keyed by
            /// symbol only.
            /// </summary>
            public void ClearBook(string symbol)
            {
                if (string.IsNullOrEmpty(symbol)) return;
                lock (_books)
                {
                    _books.Remove(symbol);
                }
            }

            /// <summary>
            /// Applies one depth update and emits a throttled (100ms) snapshot of
            /// up to 40 levels per side, skipping mid-batch updates.
            /// </summary>
            private void BookUpdate(string symbol, string exchange, bool bid, double price, long size, UpdateType updateType)
            {
                // The book is changed under the _books lock. The snapshot is built inside the lock
                // but emitted after release, so the host callback never runs while the lock is
                // held.
                if (string.IsNullOrEmpty(symbol)) return;
                object snapshot = null;
                lock (_books)
                {
                    if (!_books.TryGetValue(symbol, out var book))
                    {
                        book = new Book();
                        _books[symbol] = book;
                    }
                    book.Exchange = exchange;
                    var side = bid ? book.Bids : book.Asks;
                    // Clear empties the side. Otherwise a finite price with size <= 0 removes the
                    // level and a positive size sets it. A NaN price changes nothing yet can still
                    // trigger an emit, which LimitOrderBook relies on.
                    if (updateType == UpdateType.Clear) side.Clear();
                    else if (!double.IsNaN(price) && !double.IsInfinity(price))
                    {
                        if (size <= 0L) side.Remove(price);
                        else side[price] = size;
                    }
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Begin and Middle updates never emit; other types emit when 100 ms have
                    // passed since the last snapshot. After an emit at 1000 ms, updates at 1050
                    // and 1099 stay silent and one at 1100 emits.
                    bool midBatch = updateType == UpdateType.Begin || updateType == UpdateType.Middle;
                    if (!midBatch && now - book.LastEmitMs >= 100L)
                    {
                        book.LastEmitMs = now;
                        var bids = new List<object>();
                        long bidTotal = 0L, bidTop5 = 0L;
                        int level = 0;
                        // Both sides are stored ascending by price, so Reverse walks bids from the
                        // highest and asks are already best-first. Totals cover every level, while
                        // only 40 levels are listed and the first 5 are summed.
                        foreach (var kv in book.Bids.Reverse())
                        {
                            if (level < 40) bids.Add(new double[] { kv.Key, kv.Value });
                            if (level < 5) bidTop5 += kv.Value;
                            bidTotal += kv.Value;
                            level++;
                        }
                        var asks = new List<object>();
                        long askTotal = 0L, askTop5 = 0L;
                        level = 0;
                        foreach (var kv in book.Asks)
                        {
                            if (level < 40) asks.Add(new double[] { kv.Key, kv.Value });
                            if (level < 5) askTop5 += kv.Value;
                            askTotal += kv.Value;
                            level++;
                        }
                        snapshot = new {
                            symbol,
                            exchange = book.Exchange,
                            bids,
                            asks,
                            bidLevels = book.Bids.Count,
                            askLevels = book.Asks.Count,
                            bidTop5,
                            askTop5,
                            bidTotal,
                            askTotal,
                            ts = now,
                        };
                    }
                }
                if (snapshot != null) _emit("depth", snapshot);
            }

            public override void BidQuote(BidInfo info)
            {
                try { BookUpdate(info.Symbol, info.Exchange, true, info.Price, info.Size, info.UpdateType); }
                catch (Exception e) { _emit("warn", new { message = "BidQuote failed: " + e.Message }); }
            }

            public override void AskQuote(AskInfo info)
            {
                try { BookUpdate(info.Symbol, info.Exchange, false, info.Price, info.Size, info.UpdateType); }
                catch (Exception e) { _emit("warn", new { message = "AskQuote failed: " + e.Message }); }
            }

            /// <summary>
            /// Full book reply from rebuildBook. It replaces both sides of the symbol's book,
            /// keeping only levels with a positive size and a non-NaN price.
            /// </summary>
            public override void LimitOrderBook(OrderBookInfo info)
            {
                try {
                    if (info == null || string.IsNullOrEmpty(info.Symbol)) return;
                    _emit("status", new {
                        phase = "book",
                        symbol = info.Symbol,
                        rpCode = info.RpCode,
                        bids = info.Bids == null ? 0 : info.Bids.Count,
                        asks = info.Asks == null ? 0 : info.Asks.Count,
                    });
                    lock (_books)
                    {
                        if (!_books.TryGetValue(info.Symbol, out var book))
                        {
                            book = new Book();
                            _books[info.Symbol] = book;
                        }
                        book.Exchange = info.Exchange;
                        book.Bids.Clear();
                        book.Asks.Clear();
                        if (info.Bids != null)
                        {
                            foreach (BidInfo b in info.Bids)
                            {
                                if (b != null && b.Size > 0L && !double.IsNaN(b.Price)) book.Bids[b.Price] = b.Size;
                            }
                        }
                        if (info.Asks != null)
                        {
                            foreach (AskInfo a in info.Asks)
                            {
                                if (a != null && a.Size > 0L && !double.IsNaN(a.Price)) book.Asks[a.Price] = a.Size;
                            }
                        }
                        // Resetting LastEmitMs to 0 bypasses the 100 ms throttle, so the following
                        // call, with a NaN price and Solo type, changes no level but emits the new
                        // snapshot at once.
                        book.LastEmitMs = 0L;
                    }
                    // Emit the fresh snapshot right away.
                    BookUpdate(info.Symbol, info.Exchange, true, double.NaN, 0L, UpdateType.Solo);
                } catch (Exception e) {
                    _emit("warn", new { message = "LimitOrderBook failed: " + e.Message });
                }
            }

            /// <summary>
            /// Push path: counts the update for pnl-stats, then forwards it with source "update".
            /// </summary>
            public override void PnlUpdate(PnlInfo info)
            {
                Interlocked.Increment(ref PnlUpdateCount);
                EmitPnl(info, "update");
            }

            /// <summary>
            /// A reply without a list is dropped uncounted. Otherwise every row is counted,
            /// including null rows that are then skipped.
            /// </summary>
            public override void PnlReplay(PnlReplayInfo info)
            {
                if (info?.PnlInfoList == null) return;
                Interlocked.Add(ref PnlReplayCount, info.PnlInfoList.Count);
                _emit("status", new { phase = "pnl-replay", accountId = info.Account?.AccountId, rpCode = info.RpCode, count = info.PnlInfoList.Count });
                foreach (PnlInfo row in info.PnlInfoList)
                {
                    if (row != null) EmitPnl(row, "replay");
                }
            }

            public override void AccountUpdate(AccountUpdateInfo info)
            {
                _emit("accountUpdate", new { accountId = info.Account?.AccountId, fcmId = info.Account?.FcmId, ibId = info.Account?.IbId, action = info.Action.ToString() });
            }

            /// <summary>
            /// Besides forwarding the row as a "pnl" event, it keeps AccountsWithPosition and
            /// PnlHotUntilMs current, reads commission, fees and realized PnL by candidate names,
            /// and prints each new working-quantity state once.
            /// </summary>
            private void EmitPnl(PnlInfo info, string source)
            {
                if (!_dumpedPnlInfoProps)
                {
                    _dumpedPnlInfoProps = true;
                    DumpPnlInfoPropsOnce(info);
                }
                // Track which accounts hold a position and mark active ones hot for the fast refresh.
                try {
                    string accountId = info.Account?.AccountId;
                    if (!string.IsNullOrEmpty(accountId))
                    {
                        string posState = IgState(info.Position);
                        long position = 0L;
                        // Position counts only when its wrapper state is "use". The unwrapped
                        // value is then converted to a long, and a failed conversion leaves 0.
                        if (posState == "use")
                        {
                            object raw = Unwrap(info.Position);
                            if (raw != null)
                            {
                                try { position = Convert.ToInt64(raw); } catch { }
                            }
                        }
                        bool accountLevel = string.IsNullOrEmpty(info.Symbol);
                        // A non-zero position from any row marks the account. Unmarking needs an
                        // account-level row (empty symbol) with a cleared or zero position, so a
                        // flat per-symbol row never unmarks an account that may still hold another
                        // symbol.
                        if (posState == "use" && position != 0L)
                        {
                            AccountsWithPosition[accountId] = 1;
                        }
                        else if (accountLevel && (posState == "clear" || (posState == "use" && position == 0L)))
                        {
                            AccountsWithPosition.TryRemove(accountId, out _);
                        }
                        // An account is hot with a non-zero position or an absolute open PnL above
                        // 0.004: -0.01 is hot, 0.003 is not. Hot accounts already in AccountsRapi
                        // get an expiry 15000 ms from now, pushed forward by every further hot
                        // row.
                        bool hot = posState == "use" && position != 0L;
                        if (!hot)
                        {
                            try {
                                object open = Unwrap(info.OpenPnl);
                                if (open != null && Math.Abs(Convert.ToDouble(open)) > 0.004) hot = true;
                            } catch { }
                        }
                        if (hot && AccountsRapi.ContainsKey(accountId))
                        {
                            PnlHotUntilMs[accountId] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15_000L;
                        }
                    }
                } catch { }

                // Each candidate list is tried in order; the first property present with a set
                // numeric value wins, otherwise null is emitted.
                double? commission = ReadDoublePropByName(info, "Commission", "CommissionAmount", "CommissionTotal");
                double? fees = ReadDoublePropByName(info, "Fees", "FeesAmount", "FeesTotal", "ExchangeFees", "RegulatoryFees");
                double? realized = ReadDoublePropByName(info, "RealizedPnl", "RealizedPnL", "NetPnl", "NetPnL", "DayRealizedPnl");

                // Working-quantity diagnostic, logged once per distinct state.
                try {
                    long buyWorking = 0L;
                    long sellWorking = 0L;
                    try {
                        object raw = Unwrap(info.BuyWorkingQty);
                        if (raw != null) buyWorking = Convert.ToInt64(raw);
                    } catch { }
                    try {
                        object raw = Unwrap(info.SellWorkingQty);
                        if (raw != null) sellWorking = Convert.ToInt64(raw);
                    } catch { }
                    // Only rows with some working quantity are considered. Both quantities are
                    // part of the key, so each new working size prints once, and returning to a
                    // state already seen prints nothing.
                    if (buyWorking > 0L || sellWorking > 0L)
                    {
                        string key = info.Account?.AccountId + "|" + info.Symbol + "|" + buyWorking + "|" + sellWorking;
                        if (_workingQtySeen.TryAdd(key, true))
                        {
                            Console.Error.WriteLine("[ORDDIAG] pnl working-qty acct=" + info.Account?.AccountId + " sym=" + info.Symbol + " buyWorking=" + buyWorking + " sellWorking=" + sellWorking + " (platform-independent, via PnL plant)");
                        }
                    }
                } catch { }

                // Wrapped values are emitted as their inner value or null. positionState and
                // avgOpenFillPriceState carry the raw wrapper state, which separates an unset
                // field from a cleared one.
                _emit("pnl", new {
                    accountId = info.Account?.AccountId,
                    fcmId = info.Account?.FcmId,
                    ibId = info.Account?.IbId,
                    symbol = info.Symbol,
                    exchange = info.Exchange,
                    accountBalance = Unwrap(info.AccountBalance),
                    openPnl = Unwrap(info.OpenPnl),
                    closedPnl = Unwrap(info.ClosedPnl),
                    position = Unwrap(info.Position),
                    positionState = IgState(info.Position),
                    avgOpenFillPriceState = IgState(info.AvgOpenFillPrice),
                    cashOnHand = Unwrap(info.CashOnHand),
                    marginBalance = Unwrap(info.MarginBalance),
                    availableBuyingPower = Unwrap(info.AvailableBuyingPower),
                    longExposure = Unwrap(info.LongExposure),
                    shortExposure = Unwrap(info.ShortExposure),
                    buyQty = Unwrap(info.BuyQty),
                    sellQty = Unwrap(info.SellQty),
                    buyWorkingQty = Unwrap(info.BuyWorkingQty),
                    sellWorkingQty = Unwrap(info.SellWorkingQty),
                    avgOpenFillPrice = Unwrap(info.AvgOpenFillPrice),
                    commission,
                    fees,
                    realizedPnl = realized,
                    ssboe = info.Ssboe,
                    source,
                });
            }

            private void DumpPnlInfoPropsOnce(PnlInfo sample)
            {
                try {
                    var props = new List<string>();
                    foreach (var pinfo in sample.GetType().GetProperties())
                    {
                        if (pinfo.GetIndexParameters().Length > 0) continue;
                        object val;
                        try { val = pinfo.GetValue(sample); }
                        catch (Exception) { val = "<unreadable>"; }
                        var display = Unwrap(val)?.ToString() ?? "null";
                        if (display.Length > 120) display = display.Substring(0, 120) + "…";
                        props.Add($"{pinfo.PropertyType.Name} {pinfo.Name} = {display}");
                    }
                    _emit("debug", new { kind = "PnlInfo properties (first row)", accountId = sample.Account?.AccountId, symbol = sample.Symbol, props = props.ToArray() });
                    Console.Error.WriteLine($"[diag] PnlInfo properties ({props.Count}):");
                    foreach (var s in props) Console.Error.WriteLine("  - " + s);
                } catch (Exception e) {
                    _emit("warn", new { message = "PnlInfo dump failed: " + e.Message });
                }
            }

            private static double? ReadDoublePropByName(object obj, params string[] candidateNames)
            {
                if (obj == null) return null;
                var type = obj.GetType();
                foreach (var name in candidateNames)
                {
                    var prop = type.GetProperty(name);
                    if (prop == null) continue;
                    object val;
                    try { val = prop.GetValue(obj); } catch { continue; }
                    object raw = Unwrap(val);
                    if (raw == null) continue;
                    try { return Convert.ToDouble(raw); } catch { continue; }
                }
                return null;
            }

            /// <summary>
            /// Same search for text: returns the first candidate whose unwrapped value has
            /// non-empty ToString text.
            /// </summary>
            private static string ReadStrPropByName(object obj, params string[] candidateNames)
            {
                if (obj == null) return null;
                var type = obj.GetType();
                foreach (var name in candidateNames)
                {
                    var prop = type.GetProperty(name);
                    if (prop == null) continue;
                    object val;
                    try { val = prop.GetValue(obj); } catch { continue; }
                    object raw = Unwrap(val);
                    if (raw == null) continue;
                    var text = raw.ToString();
                    if (!string.IsNullOrEmpty(text)) return text;
                }
                return null;
            }

            /// <summary>Unwraps RAPI optional wrappers (Use/HasValue + Value); plain values pass through.</summary>
            private static object Unwrap(object v)
            {
                // Primitives, strings and decimals pass through unchanged. Other types are
                // unwrapped only when they have Value plus Use or HasValue; a false flag or a read
                // error gives null. Types lacking either part come back as themselves, for example
                // a DateTime.
                if (v == null) return null;
                var type = v.GetType();
                if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)) return v;
                var useProp = type.GetProperty("Use");
                var hasValueProp = type.GetProperty("HasValue");
                var valueProp = type.GetProperty("Value");
                if (valueProp == null) return v;
                var flagProp = useProp ?? hasValueProp;
                if (flagProp == null) return v;
                try {
                    if (flagProp.GetValue(v) is bool set && !set) return null;
                    return valueProp.GetValue(v);
                } catch { return null; }
            }

            /// <summary>State of a RAPI optional wrapper: "use", "clear", "ignore" or "na".</summary>
            private static string IgState(object v)
            {
                // Checks Use, then Clear, then Ignore and reports the first that is true. Null, a
                // type without these flags, all flags false, or a read error give "na".
                if (v == null) return "na";
                var type = v.GetType();
                try {
                    var useProp = type.GetProperty("Use");
                    var clearProp = type.GetProperty("Clear");
                    var ignoreProp = type.GetProperty("Ignore");
                    if (useProp != null && useProp.GetValue(v) is bool use && use) return "use";
                    if (clearProp != null && clearProp.GetValue(v) is bool clear && clear) return "clear";
                    if (ignoreProp != null && ignoreProp.GetValue(v) is bool ignore && ignore) return "ignore";
                } catch { }
                return "na";
            }

            /// <summary>
            /// Amounts are added to the per-account totals only the first time FirstFeeSight sees
            /// the report, so a repeat with the same order number, time, size and price adds
            /// nothing. The fill event always goes out, followed by a pnl event with just the
            /// totals.
            /// </summary>
            public override void FillReport(OrderFillReport report)
            {
                if (!_dumpedFillReportProps)
                {
                    _dumpedFillReportProps = true;
                    DumpFillReportPropsOnce(report);
                }
                double? commission = ReadDoublePropByName(report, "Commission", "CommissionAmount", "CommissionTotal");
                double? fees = ReadDoublePropByName(report, "Fees", "FeesAmount", "FeesTotal", "ExchangeFees", "RegulatoryFees", "ExchFee", "NFAFees", "ClearingFees");
                string accountId = report.Account?.AccountId;
                double commissionTotal = 0d;
                double feesTotal = 0d;
                if (!string.IsNullOrEmpty(accountId))
                {
                    bool firstSight = FirstFeeSight(accountId, report);
                    if (firstSight && commission.HasValue)
                    {
                        if (!CommissionByAccount.ContainsKey(accountId)) CommissionByAccount[accountId] = 0d;
                        CommissionByAccount[accountId] += commission.Value;
                    }
                    if (firstSight && fees.HasValue)
                    {
                        if (!FeesByAccount.ContainsKey(accountId)) FeesByAccount[accountId] = 0d;
                        FeesByAccount[accountId] += fees.Value;
                    }
                    // TryGetValue leaves 0 when nothing has been added for the account yet.
                    CommissionByAccount.TryGetValue(accountId, out commissionTotal);
                    FeesByAccount.TryGetValue(accountId, out feesTotal);
                }
                _emit("fill", new {
                    accountId,
                    orderNum = report.OrderNum,
                    symbol = report.Symbol,
                    exchange = report.Exchange,
                    buySell = report.BuySellType,
                    fillSize = report.FillSize,
                    fillPrice = report.FillPrice,
                    orderType = report.OrderType,
                    totalFilled = report.TotalFilled,
                    totalUnfilled = report.TotalUnfilled,
                    userMsg = report.UserMsg,
                    userTag = report.UserTag,
                    commission,
                    fees,
                    commissionTotal,
                    feesTotal,
                    ssboe = report.Ssboe,
                });
                if (!string.IsNullOrEmpty(accountId))
                {
                    _emit("pnl", new {
                        accountId,
                        fcmId = report.Account?.FcmId,
                        ibId = report.Account?.IbId,
                        commissionTotal,
                        feesTotal,
                        source = "fill",
                        ssboe = report.Ssboe,
                    });
                }
            }

            private void DumpFillReportPropsOnce(OrderFillReport sample)
            {
                try {
                    var props = new List<string>();
                    foreach (var pinfo in sample.GetType().GetProperties())
                    {
                        if (pinfo.GetIndexParameters().Length > 0) continue;
                        object val;
                        try { val = pinfo.GetValue(sample); }
                        catch (Exception) { val = "<unreadable>"; }
                        var display = Unwrap(val)?.ToString() ?? "null";
                        if (display.Length > 120) display = display.Substring(0, 120) + "…";
                        props.Add($"{pinfo.PropertyType.Name} {pinfo.Name} = {display}");
                    }
                    _emit("debug", new { kind = "OrderFillReport properties (first row)", accountId = sample.Account?.AccountId, symbol = sample.Symbol, props = props.ToArray() });
                    Console.Error.WriteLine($"[diag] OrderFillReport properties ({props.Count}):");
                    foreach (var s in props) Console.Error.WriteLine("  - " + s);
                } catch (Exception e) {
                    _emit("warn", new { message = "OrderFillReport dump failed: " + e.Message });
                }
            }

            /// <summary>
            /// Reads every field by reflection, so one method serves several report classes;
            /// missing properties become null. status, text and reportType all carry the given
            /// word.
            /// </summary>
            private void EmitTerminal(string statusWord, object report)
            {
                try {
                    Type type = report.GetType();
                    object getProp(string name)
                    {
                        try { return type.GetProperty(name)?.GetValue(report); }
                        catch { return null; }
                    }
                    object account = getProp("Account");
                    string accountId = null;
                    if (account != null)
                    {
                        try { accountId = (string)account.GetType().GetProperty("AccountId")?.GetValue(account); } catch { }
                    }
                    _emit("orderStatus", new {
                        accountId,
                        orderNum = getProp("OrderNum"),
                        symbol = getProp("Symbol"),
                        exchange = getProp("Exchange"),
                        status = statusWord,
                        text = statusWord,
                        reportType = statusWord,
                        userMsg = getProp("UserMsg"),
                        userTag = getProp("UserTag"),
                        ssboe = getProp("Ssboe"),
                        usecs = getProp("Usecs"),
                        source = statusWord + "Report",
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = statusWord + " emit failed: " + e.Message });
                }
            }

            /// <summary>
            /// Status words by report kind: cancel, bust and trigger-pulled give "cancel"; failure,
            /// reject and not-modified give "reject".
            /// </summary>
            public override void CancelReport(OrderCancelReport report) { EmitTerminal("cancel", report); }

            public override void FailureReport(OrderFailureReport report) { EmitTerminal("reject", report); }

            public override void RejectReport(OrderRejectReport report) { EmitTerminal("reject", report); }

            public override void BustReport(OrderBustReport report) { EmitTerminal("cancel", report); }

            public override void TriggerPulledReport(OrderTriggerPulledReport report) { EmitTerminal("cancel", report); }

            /// <summary>
            /// Reflection as in EmitTerminal; price prefers PriceToFill over Price, and duration
            /// prefers OrderDuration over Duration.
            /// </summary>
            private void EmitModify(object report)
            {
                try {
                    Type type = report.GetType();
                    object getProp(string name)
                    {
                        try { return type.GetProperty(name)?.GetValue(report); }
                        catch { return null; }
                    }
                    object account = getProp("Account");
                    string accountId = null;
                    if (account != null)
                    {
                        try { accountId = (string)account.GetType().GetProperty("AccountId")?.GetValue(account); } catch { }
                    }
                    _emit("orderStatus", new {
                        accountId,
                        orderNum = getProp("OrderNum"),
                        symbol = getProp("Symbol"),
                        exchange = getProp("Exchange"),
                        status = "modify",
                        text = "modify",
                        buySell = getProp("BuySellType"),
                        orderType = getProp("OrderType"),
                        price = getProp("PriceToFill") ?? getProp("Price"),
                        triggerPrice = getProp("TriggerPrice"),
                        totalFilled = getProp("TotalFilled"),
                        totalUnfilled = getProp("TotalUnfilled"),
                        duration = getProp("OrderDuration") ?? getProp("Duration"),
                        avgFillPrice = getProp("AvgFillPrice"),
                        fillPrice = getProp("FillPrice"),
                        fillSize = getProp("FillSize"),
                        exchOrdId = getProp("ExchOrdId"),
                        reportType = "modify",
                        userMsg = getProp("UserMsg"),
                        userTag = getProp("UserTag"),
                        ssboe = getProp("Ssboe"),
                        usecs = getProp("Usecs"),
                        source = "ModifyReport",
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = "modify emit failed: " + e.Message });
                }
            }

            public override void ModifyReport(OrderModifyReport report) { EmitModify(report); }

            public override void NotModifiedReport(OrderNotModifiedReport report) { EmitTerminal("reject", report); }

            /// <summary>
            /// Typed forward of an order status report; status and text both carry report.Text.
            /// </summary>
            public override void StatusReport(OrderStatusReport report)
            {
                _emit("orderStatus", new {
                    accountId = report.Account?.AccountId,
                    orderNum = report.OrderNum,
                    symbol = report.Symbol,
                    exchange = report.Exchange,
                    status = report.Text,
                    text = report.Text,
                    buySell = report.BuySellType,
                    orderType = report.OrderType,
                    price = report.PriceToFill,
                    triggerPrice = report.TriggerPrice,
                    totalFilled = report.TotalFilled,
                    totalUnfilled = report.TotalUnfilled,
                    duration = report.OrderDuration,
                    avgFillPrice = report.AvgFillPrice,
                    fillPrice = report.FillPrice,
                    fillSize = report.FillSize,
                    exchOrdId = report.ExchOrdId,
                    reportType = report.ReportType,
                    userMsg = report.UserMsg,
                    userTag = report.UserTag,
                    ssboe = report.Ssboe,
                    usecs = report.Usecs,
                });
            }

            /// <summary>
            /// Every line is printed first, then rows lacking an account id or order number are
            /// dropped. Status is "done " plus the completion reason when one is set, otherwise
            /// Status, then Text, then "working"; reason "X" gives "done X".
            /// </summary>
            public override void LineUpdate(LineInfo info)
            {
                try {
                    if (info == null) return;
                    string accountId = info.Account?.AccountId;
                    string orderNum = info.OrderNum;
                    Console.Error.WriteLine("[LINEDIAG] LineUpdate acct=" + (accountId ?? "?") + " ordNum=" + (orderNum ?? "?") + " type=" + (info.OrderType ?? "?") + " side=" + (info.BuySellType ?? "?") + " price=" + info.PriceToFill + " unfilled=" + info.Unfilled + " status=" + (info.Status ?? info.Text ?? "?"));
                    if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(orderNum)) return;
                    string completionReason = null;
                    // Read in its own try, so a throwing getter leaves it null and the line is
                    // treated as still open.
                    try { completionReason = info.CompletionReason; } catch { }
                    string status;
                    if (string.IsNullOrEmpty(completionReason))
                    {
                        status = !string.IsNullOrEmpty(info.Status) ? info.Status : (info.Text ?? "working");
                    }
                    else
                    {
                        status = "done " + completionReason;
                    }
                    _emit("orderStatus", new {
                        accountId,
                        orderNum,
                        symbol = info.Symbol,
                        exchange = info.Exchange,
                        status,
                        text = status,
                        buySell = info.BuySellType,
                        orderType = info.OrderType,
                        price = info.PriceToFill,
                        triggerPrice = info.TriggerPrice,
                        totalFilled = info.Filled,
                        totalUnfilled = info.Unfilled,
                        duration = info.OrderDuration,
                        userMsg = info.UserMsg,
                        userTag = info.UserTag,
                        completionReason,
                        ssboe = info.Ssboe,
                        usecs = info.Usecs,
                        source = "LineUpdate",
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = "LineUpdate emit failed: " + e.Message });
                }
            }

            /// <summary>
            /// Looks for the rows under Executions, Fills, Reports, then PnlInfoList; with none of
            /// them, nothing is emitted, not even execReplayDone. Each row adds its fees once, then
            /// emits both a fill and an execReplay event.
            /// </summary>
            public override void ExecutionReplay(ExecutionReplayInfo info)
            {
                try {
                    if (!_dumpedExecutionReplayProps)
                    {
                        _dumpedExecutionReplayProps = true;
                        DumpObjectPropsOnce(info, "ExecutionReplayInfo");
                    }
                    Type infoType = info?.GetType();
                    PropertyInfo listProp = infoType?.GetProperty("Executions")
                        ?? infoType?.GetProperty("Fills")
                        ?? infoType?.GetProperty("Reports")
                        ?? infoType?.GetProperty("PnlInfoList");
                    if (listProp == null) return;
                    var rows = listProp.GetValue(info) as IEnumerable;
                    if (rows == null) return;
                    int count = 0;
                    string accountId = info?.Account?.AccountId;
                    bool dumpedItem = false;
                    foreach (object item in rows)
                    {
                        count++;
                        // Each replayed execution adds its commission and fees to the session
                        // totals the first time it is seen, and emits a fill event every time.
                        AccumulateFeesFromObject(item);
                        if (!dumpedItem)
                        {
                            dumpedItem = true;
                            try { DumpObjectPropsOnce(item, "ExecutionReplay.Item"); } catch { }
                        }
                        try {
                            Type itemType = item.GetType();
                            object getP(string name)
                            {
                                try { return itemType.GetProperty(name)?.GetValue(item); }
                                catch { return null; }
                            }
                            double? commission = ReadDoublePropByName(item, "Commission", "CommissionAmount", "CommissionTotal");
                            double? fees = ReadDoublePropByName(item, "Fees", "FeesAmount", "FeesTotal", "ExchangeFees", "RegulatoryFees", "ExchFee", "NFAFees", "ClearingFees");
                            // Price and size are looked up under several names. When none converts
                            // to a double, the raw FillSize/Qty/Quantity or FillPrice/Price values
                            // are used, and those may be null as well.
                            double? fillPrice = ReadDoublePropByName(item, "FillPrice", "Price", "AvgPrice", "AveragePrice", "ExecutionPrice", "TradePrice");
                            double? fillSize = ReadDoublePropByName(item, "FillSize", "Qty", "Quantity", "Size", "FilledQty", "FilledQuantity", "ExecutionQty", "ExecQty", "TradeQty", "QtyFilled");
                            _emit("fill", new {
                                accountId,
                                orderNum = getP("OrderNum"),
                                symbol = getP("Symbol"),
                                exchange = getP("Exchange"),
                                buySell = getP("BuySellType") ?? getP("Side") ?? getP("BuySell"),
                                fillSize = (object)fillSize ?? getP("FillSize") ?? getP("Qty") ?? getP("Quantity"),
                                fillPrice = (object)fillPrice ?? getP("FillPrice") ?? getP("Price"),
                                orderType = getP("OrderType"),
                                totalFilled = getP("TotalFilled"),
                                totalUnfilled = getP("TotalUnfilled"),
                                userMsg = getP("UserMsg"),
                                userTag = getP("UserTag"),
                                commission,
                                fees,
                                ssboe = getP("Ssboe") ?? getP("Timestamp") ?? getP("TradeTime") ?? getP("ExecutionTime"),
                                source = "ExecutionReplay",
                            });
                            _emit("execReplay", new {
                                accountId,
                                symbol = getP("Symbol"),
                                exchange = getP("Exchange"),
                                buySell = getP("BuySellType") ?? getP("Side") ?? getP("BuySell"),
                                qty = (object)fillSize ?? getP("FillSize") ?? getP("Qty") ?? getP("Quantity"),
                                price = (object)fillPrice ?? getP("FillPrice") ?? getP("Price"),
                                orderNum = getP("OrderNum"),
                                ssboe = getP("Ssboe") ?? getP("Timestamp") ?? getP("TradeTime") ?? getP("ExecutionTime"),
                            });
                        } catch (Exception e) {
                            _emit("debug", new { kind = "execution-replay-row-skip", detail = e.Message });
                        }
                    }
                    // count includes rows whose events failed and were skipped.
                    _emit("debug", new { kind = "execution-replay", accountId, count });
                    _emit("status", new { kind = "execution-replay", accountId, count });
                    _emit("execReplayDone", new { accountId, count });
                } catch (Exception e) {
                    _emit("warn", new { message = "ExecutionReplay handler failed: " + e.Message });
                }
            }

            public override void OrderReplay(OrderReplayInfo info)
            {
                try {
                    Console.Error.WriteLine("[ORDDIAG] OrderReplay fired acct=" + (info?.Account?.AccountId ?? "?")
                        + " date=" + info?.Date
                        + " rows=" + (info?.Orders?.Count ?? -1)
                        + " rpCode=" + (info != null ? info.RpCode : -999));
                } catch { }
                // Signals the account's waiter before handling the rows, so a pending
                // ReplayOpenOrders wait is released even if handling fails later.
                try { SignalReplayReply(info?.Account?.AccountId); } catch { }
                HandleOrderReplay(info, "replayAllOrders", "order-replay");
            }

            /// <summary>
            /// Shared handler for order replays: logs the raw reply once per
            /// account, accumulates fees and emits every still-working order.
            /// </summary>
            private void HandleOrderReplay(OrderReplayInfo info, string via, string phase)
            {
                try {
                    if (!_dumpedOrderReplayProps)
                    {
                        _dumpedOrderReplayProps = true;
                        DumpObjectPropsOnce(info, "OrderReplayInfo");
                    }
                    // The raw dump is keyed by via and account, so replies for replayAllOrders and
                    // for replayOpenOrders on the same account each get one dump.
                    string acctKey = info?.Account?.AccountId ?? "(null)";
                    if (_dumpedReplayRaw.TryAdd(via + "|" + acctKey, true))
                    {
                        var sb = new StringBuilder();
                        try {
                            foreach (var prop in info.GetType().GetProperties())
                            {
                                object val = null;
                                try { val = prop.GetValue(info); } catch { }
                                string shown;
                                // Collections are shown as counts: ICollection through Count, and
                                // any other non-string enumerable by walking it once.
                                if (val is ICollection coll)
                                {
                                    shown = "count=" + coll.Count;
                                }
                                else if (val is IEnumerable seq && !(val is string))
                                {
                                    int n = 0;
                                    foreach (var entry in seq) n++;
                                    shown = "count=" + n;
                                }
                                else
                                {
                                    shown = val == null ? "null" : val.ToString();
                                }
                                sb.Append(prop.PropertyType.Name).Append(' ').Append(prop.Name).Append('=').Append(shown).Append("; ");
                            }
                        } catch (Exception e) {
                            sb.Append("(dump error: ").Append(e.Message).Append(')');
                        }
                        Console.Error.WriteLine("[ORDDIAG] " + via + " raw props acct=" + acctKey + ": " + sb);
                        _emit("debug", new { kind = "order-replay-raw", via, accountId = acctKey, props = sb.ToString() });
                    }

                    Type infoType = info?.GetType();
                    // Rows come from the first of Reports, Orders or Executions that exists as a
                    // property. If that property's value is null, handling ends with a log line
                    // and does not try the others.
                    PropertyInfo listProp = infoType?.GetProperty("Reports")
                        ?? infoType?.GetProperty("Orders")
                        ?? infoType?.GetProperty("Executions");
                    if (listProp == null)
                    {
                        Console.Error.WriteLine("[ORDDIAG] OrderReplay: no Reports/Orders/Executions property");
                        return;
                    }
                    var rows = listProp.GetValue(info) as IEnumerable;
                    if (rows == null)
                    {
                        Console.Error.WriteLine("[ORDDIAG] OrderReplay: report list is null");
                        return;
                    }
                    int total = 0;
                    int emitted = 0;
                    foreach (object item in rows)
                    {
                        total++;
                        AccumulateFeesFromObject(item);
                        try {
                            Type itemType = item.GetType();
                            object getProp(string name)
                            {
                                try { return itemType.GetProperty(name)?.GetValue(item); }
                                catch { return null; }
                            }
                            // The status text is Text, else CompletionReason, else empty. A cast
                            // failure here skips the row through the inner catch, after its fees
                            // were already counted.
                            string text = (string)itemType.GetProperty("Text")?.GetValue(item)
                                ?? (string)itemType.GetProperty("CompletionReason")?.GetValue(item)
                                ?? "";
                            // Rows whose text mentions fill, cancel, reject, expire or done, in
                            // any case, count as finished and are not re-emitted. "Partially
                            // filled" contains "fill" and is skipped, while "Open" is emitted.
                            // Fees were counted for every row before this filter.
                            string lower = (text ?? "").ToLowerInvariant();
                            // Only still-working orders are re-emitted.
                            if (lower.Contains("fill") || lower.Contains("cancel") || lower.Contains("reject")
                                || lower.Contains("expire") || lower.Contains("done")) continue;
                            emitted++;
                            object account = getProp("Account");
                            string accountId = null;
                            if (account != null)
                            {
                                try { accountId = (string)account.GetType().GetProperty("AccountId")?.GetValue(account); } catch { }
                            }
                            _emit("orderStatus", new {
                                accountId,
                                orderNum = getProp("OrderNum"),
                                symbol = getProp("Symbol"),
                                exchange = getProp("Exchange"),
                                status = text,
                                text,
                                buySell = getProp("BuySellType"),
                                orderType = getProp("OrderType"),
                                price = getProp("PriceToFill"),
                                triggerPrice = getProp("TriggerPrice"),
                                totalFilled = getProp("TotalFilled"),
                                totalUnfilled = getProp("TotalUnfilled"),
                                duration = getProp("OrderDuration"),
                                userMsg = getProp("UserMsg"),
                                userTag = getProp("UserTag"),
                                exchOrdId = getProp("ExchOrdId"),
                                reportType = getProp("ReportType"),
                                ssboe = getProp("Ssboe"),
                                usecs = getProp("Usecs"),
                                source = "OrderReplay",
                            });
                        } catch { }
                    }
                    // Stays -999 when the reply or its RpCode cannot be read.
                    int rpCode = -999;
                    try { rpCode = info.RpCode; } catch { }
                    _emit("debug", new { kind = phase, via, accountId = info?.Account?.AccountId, rows = total, emitted, rpCode });
                    if (total == 0)
                    {
                        Console.Error.WriteLine("[ORDDIAG] " + via + " EMPTY rows=0 rpCode=" + rpCode + " acct=" + (info?.Account?.AccountId ?? "(null)"));
                    }
                } catch (Exception e) {
                    _emit("warn", new { message = "OrderReplay handler failed: " + e.Message });
                }
            }

            /// <summary>
            /// Same flow as OrderReplay but tagged replayOpenOrders. Its signal releases whichever
            /// ReplayOpenOrders wait is pending for the account, normally the first one.
            /// </summary>
            public override void OpenOrderReplay(OrderReplayInfo info)
            {
                Console.Error.WriteLine("[ORDDIAG] OpenOrderReplay fired (replayOpenOrders response) acct=" + (info?.Account?.AccountId ?? "?")
                    + " rows=" + (info?.Orders?.Count ?? -1)
                    + " rpCode=" + (info != null ? info.RpCode : -999));
                try { SignalReplayReply(info?.Account?.AccountId); } catch { }
                HandleOrderReplay(info, "replayOpenOrders", "open-order-replay");
            }

            /// <summary>
            /// Only printed; no event goes to the host.
            /// </summary>
            public override void OtherReport(OrderReport report)
            {
                try {
                    Console.Error.WriteLine("[ORDDIAG] OtherReport acct=" + (report?.Account?.AccountId ?? "?") + " ordNum=" + (report?.OrderNum ?? "?") + " type=" + (report?.OrderType ?? "?") + " text=" + report?.Text);
                } catch { }
            }

            /// <summary>
            /// Printed only; the bracket's targets and stops are counted, not forwarded.
            /// </summary>
            public override void BracketUpdate(BracketInfo info)
            {
                try {
                    Console.Error.WriteLine("[ORDDIAG] BracketUpdate acct=" + (info?.Account?.AccountId ?? "?")
                        + " entryOrdNum=" + (info?.OrderNum ?? "?")
                        + " targets=" + (info?.Targets?.Count ?? -1)
                        + " stops=" + (info?.Stops?.Count ?? -1));
                } catch { }
            }

            public override void BracketReplay(BracketReplayInfo info)
            {
                try {
                    Console.Error.WriteLine("[ORDDIAG] BracketReplay acct=" + (info?.Account?.AccountId ?? "?")
                        + " brackets=" + (info?.Brackets?.Count ?? -1)
                        + " rpCode=" + (info != null ? info.RpCode : -999));
                } catch { }
            }

            /// <summary>
            /// Reply to the getUserProfile request queued at trading-plant login. The current and
            /// maximum session counts per plant type are printed and forwarded.
            /// </summary>
            public override void UserProfile(UserProfileInfo info)
            {
                try {
                    Console.Error.WriteLine("[PROFILE] conn=" + info.ConnId
                        + " ordersSessions current=" + info.CurrentOrdersSessionCount + " max=" + info.MaxOrdersSessionCount
                        + " pnlSessions current=" + info.CurrentPnlSessionCount + " max=" + info.MaxPnlSessionCount
                        + " mdSessions current=" + info.CurrentMarketDataSessionCount + " max=" + info.MaxMarketDataSessionCount);
                    _emit("userProfile", new {
                        connId = info.ConnId.ToString(),
                        currentOrdersSessions = info.CurrentOrdersSessionCount,
                        maxOrdersSessions = info.MaxOrdersSessionCount,
                        currentPnlSessions = info.CurrentPnlSessionCount,
                        maxPnlSessions = info.MaxPnlSessionCount,
                        currentMdSessions = info.CurrentMarketDataSessionCount,
                        maxMdSessions = info.MaxMarketDataSessionCount,
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = "UserProfile handler failed: " + e.Message });
                }
            }

            /// <summary>
            /// Single-route callback, stored through AbsorbTradeRoute the same way as each entry of
            /// a TradeRouteList.
            /// </summary>
            public override void TradeRoute(TradeRouteInfo info)
            {
                try {
                    if (!_dumpedTradeRouteProps)
                    {
                        _dumpedTradeRouteProps = true;
                        DumpObjectPropsOnce(info, "TradeRouteInfo");
                    }
                    AbsorbTradeRoute(info);
                } catch (Exception e) {
                    _emit("warn", new { message = "TradeRoute handler failed: " + e.Message });
                }
            }

            /// <summary>
            /// The route collection is found by trying TradeRoutes, Routes, List and Items, then
            /// any non-string enumerable property. accountsFound counts non-null routes processed,
            /// whether or not they were stored.
            /// </summary>
            public override void TradeRouteList(TradeRouteListInfo info)
            {
                try {
                    if (!_dumpedTradeRouteListProps)
                    {
                        _dumpedTradeRouteListProps = true;
                        DumpObjectPropsOnce(info, "TradeRouteListInfo");
                    }
                    string[] listNames = { "TradeRoutes", "Routes", "List", "Items" };
                    IEnumerable routes = null;
                    Type infoType = info.GetType();
                    foreach (var name in listNames)
                    {
                        var prop = infoType.GetProperty(name);
                        if (prop == null) continue;
                        try { routes = prop.GetValue(info) as IEnumerable; }
                        catch { routes = null; }
                        if (routes != null) break;
                    }
                    if (routes == null)
                    {
                        // Fall back to the first enumerable property.
                        foreach (var prop in infoType.GetProperties())
                        {
                            object val;
                            try { val = prop.GetValue(info); } catch { continue; }
                            if (val is IEnumerable seq && !(val is string))
                            {
                                routes = seq;
                                break;
                            }
                        }
                    }
                    if (routes == null) return;
                    int count = 0;
                    foreach (object route in routes)
                    {
                        if (route == null) continue;
                        AbsorbTradeRoute(route);
                        count++;
                    }
                    _emit("status", new { phase = "tradeRouteList", accountsFound = count });
                } catch (Exception e) {
                    _emit("warn", new { message = "TradeRouteList handler failed: " + e.Message });
                }
            }

            /// <summary>Stores a route under "fcm|ib|exchange" when its status is empty or "up".</summary>
            private void AbsorbTradeRoute(object route)
            {
                // Routes without a route id, FCM or IB are dropped with no event. The others
                // always emit tradeRoute, but only routes with an empty or "up" status (any case)
                // are stored, replacing any route under the same key. A "down" route is reported
                // and leaves an earlier stored route in place.
                if (route == null) return;
                string fcmId = ReadStrPropByName(route, "FcmId");
                string ibId = ReadStrPropByName(route, "IbId");
                string exchange = ReadStrPropByName(route, "Exchange");
                string tradeRoute = ReadStrPropByName(route, "TradeRoute", "TradeRouteId", "Route");
                string status = ReadStrPropByName(route, "Status");
                if (string.IsNullOrEmpty(tradeRoute) || string.IsNullOrEmpty(fcmId) || string.IsNullOrEmpty(ibId)) return;
                if (string.IsNullOrEmpty(status) || status.Equals("up", StringComparison.OrdinalIgnoreCase))
                {
                    TradeRoutes[fcmId + "|" + ibId + "|" + exchange] = tradeRoute;
                }
                _emit("tradeRoute", new { fcmId, ibId, exchange, tradeRoute, status });
            }

            /// <summary>
            /// Start-of-day values are forwarded as found by name and are not added to the
            /// per-account fee totals.
            /// </summary>
            public override void SodUpdate(SodReport report)
            {
                try {
                    if (!_dumpedSodProps)
                    {
                        _dumpedSodProps = true;
                        DumpObjectPropsOnce(report, "SodReport");
                    }
                    _emit("sod", new {
                        accountId = report?.Account?.AccountId,
                        commission = ReadDoublePropByName(report, "Commission", "CommissionAmount", "PriorDayCommission"),
                        fees = ReadDoublePropByName(report, "Fees", "FeesAmount", "ExchangeFees"),
                        startingBalance = ReadDoublePropByName(report, "StartingBalance", "PriorBalance", "OpeningBalance", "Balance"),
                    });
                } catch (Exception e) {
                    _emit("warn", new { message = "SodUpdate handler failed: " + e.Message });
                }
            }

            /// <summary>
            /// Looks for the account on a nested Account object first, then on a direct AccountId.
            /// Rows with neither, and rows already counted, add nothing.
            /// </summary>
            private void AccumulateFeesFromObject(object item)
            {
                if (item == null) return;
                try {
                    string accountId = null;
                    var accountProp = item.GetType().GetProperty("Account");
                    if (accountProp != null)
                    {
                        object account = accountProp.GetValue(item);
                        if (account != null)
                        {
                            var idProp = account.GetType().GetProperty("AccountId");
                            if (idProp != null) accountId = idProp.GetValue(account) as string;
                        }
                    }
                    if (string.IsNullOrEmpty(accountId))
                    {
                        var idProp = item.GetType().GetProperty("AccountId");
                        if (idProp != null) accountId = idProp.GetValue(item) as string;
                    }
                    // Rows without an id, or already counted, stop here before the amounts are
                    // read. The same execution delivered by two replays counts once only if both
                    // rows yield the same order number, time, size and price.
                    if (string.IsNullOrEmpty(accountId) || !FirstFeeSight(accountId, item)) return;
                    double? commission = ReadDoublePropByName(item, "Commission", "CommissionAmount", "CommissionTotal");
                    double? fees = ReadDoublePropByName(item, "Fees", "FeesAmount", "FeesTotal", "ExchangeFees", "RegulatoryFees", "ExchFee", "NFAFees", "ClearingFees");
                    if (commission.HasValue)
                    {
                        if (!CommissionByAccount.ContainsKey(accountId)) CommissionByAccount[accountId] = 0d;
                        CommissionByAccount[accountId] += commission.Value;
                    }
                    if (fees.HasValue)
                    {
                        if (!FeesByAccount.ContainsKey(accountId)) FeesByAccount[accountId] = 0d;
                        FeesByAccount[accountId] += fees.Value;
                    }
                } catch (Exception e) {
                    _emit("warn", new { message = "AccumulateFeesFromObject failed: " + e.Message });
                }
            }

            /// <summary>True the first time a fill or replayed row is seen on this session.</summary>
            private bool FirstFeeSight(string accountId, object row)
            {
                // The key is the account id plus the unwrapped OrderNum, Ssboe, Usecs, FillSize
                // and FillPrice, each after a '|'; missing properties add empty text. Account A1,
                // order 42, ssboe 100, usecs 5, size 2 and price 10.5 give "A1|42|100|5|2|10.5".
                // Rows having none of these properties all share "A1|||||", so only the first
                // counts.
                string key = accountId;
                foreach (var name in new[] { "OrderNum", "Ssboe", "Usecs", "FillSize", "FillPrice" })
                    key += "|" + Unwrap(row.GetType().GetProperty(name)?.GetValue(row));
                return _feesCounted.TryAdd(key, true);
            }

            /// <summary>
            /// The once-only behaviour comes from the callers' flags; this method dumps every time
            /// it is called.
            /// </summary>
            private void DumpObjectPropsOnce(object sample, string typeLabel)
            {
                if (sample == null) return;
                try {
                    var props = new List<string>();
                    foreach (var pinfo in sample.GetType().GetProperties())
                    {
                        if (pinfo.GetIndexParameters().Length > 0) continue;
                        object val;
                        try { val = pinfo.GetValue(sample); }
                        catch (Exception) { val = "<unreadable>"; }
                        var display = Unwrap(val)?.ToString() ?? "null";
                        if (display.Length > 120) display = display.Substring(0, 120) + "…";
                        props.Add($"{pinfo.PropertyType.Name} {pinfo.Name} = {display}");
                    }
                    _emit("debug", new { kind = typeLabel + " properties (first row)", props = props.ToArray() });
                    Console.Error.WriteLine($"[diag] {typeLabel} properties ({props.Count}):");
                    foreach (var s in props) Console.Error.WriteLine("  - " + s);
                } catch (Exception e) {
                    _emit("warn", new { message = typeLabel + " dump failed: " + e.Message });
                }
            }

            /// <summary>Depth-of-book state for one symbol.</summary>
            private sealed class Book
            {
                /// <summary>
                /// Exchange is overwritten by the latest update, LastEmitMs drives the 100 ms
                /// throttle, and both sides are SortedDictionary instances keyed by price in
                /// ascending order.
                /// </summary>
                public string Exchange;
                public long LastEmitMs;
                public readonly SortedDictionary<double, long> Bids = new SortedDictionary<double, long>();
                public readonly SortedDictionary<double, long> Asks = new SortedDictionary<double, long>();
            }
        }

        /// <summary>
        /// Used only for the repository login. NotLoggedIn is the default before Connect sets
        /// InProgress.
        /// </summary>
        public enum LoginPhase
        {
            NotLoggedIn = 0,
            InProgress = 1,
            LoggedIn = 2,
            Failed = 3,
        }
    }
}
