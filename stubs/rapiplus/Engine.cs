// Stand-in for R|API+'s REngine. It makes no network call: the sign-in service, the plants and the
// order servers are played in process by Server.cs, from the data file that RAPIPLUS_STUB_DATA
// names (sample-data.json beside this library by default). Callbacks come on the engine's own
// thread, one at a time and in the order the servers sent them; after logout or shutdown none come.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace com.omnesys.rapi
{
    public sealed class REngine
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly HashSet<ConnectionId> _plants = new HashSet<ConnectionId>();
        private readonly ConcurrentDictionary<string, SubscriptionFlags> _md = new ConcurrentDictionary<string, SubscriptionFlags>();
        private volatile bool _stopped;
        private RCallbacks _callbacks;

        internal string User;
        internal readonly HashSet<string> OrderAccounts = new HashSet<string>();
        internal readonly HashSet<string> PnlAccounts = new HashSet<string>();

        /// <summary>
        /// The parameters are never read: no domain, license or logger server is contacted and no
        /// log file is written, whereas R|API+'s REngine uses these addresses to reach its servers.
        /// Callbacks run on this one background thread instead.
        /// </summary>
        public REngine(REngineParams p)
        {
            new Thread(() =>
            {
                foreach (var call in _queue.GetConsumingEnumerable())
                {
                    if (_stopped) break;
                    try { call(); }
                    catch (Exception e) { Console.Error.WriteLine("[rapiplus stand-in] callback threw: " + e); }
                }
            }) { IsBackground = true, Name = "rapiplus-callbacks" }.Start();
        }

        /// <summary>Queues a callback; dropped once the engine is closed.</summary>
        internal void Post(Action<RCallbacks> call)
        {
            var cb = _callbacks;
            if (cb == null) return;
            try { _queue.Add(() => call(cb)); } catch (InvalidOperationException) { }
        }

        private void Alert(ConnectionId id, AlertType type, string message)
        {
            Post(cb => cb.Alert(new AlertInfo { ConnectionId = id, AlertType = type, Message = message, RpCode = type == AlertType.LoginFailed ? 13 : 0 }));
        }

        /// <summary>Logs one plant in when its connection point is set; answers with an alert.</summary>
        private bool Plant(ConnectionId id, string cnnctPt, string user, string password)
        {
            if (string.IsNullOrEmpty(cnnctPt)) return false;
            bool ok = Server.FindUser(user, password) != null;
            if (ok) _plants.Add(id);
            Alert(id, ok ? AlertType.LoginComplete : AlertType.LoginFailed, ok ? "login complete" : "login failed: unknown user or wrong password");
            return ok;
        }

        private void Close()
        {
            _plants.Clear();
            Server.Engines.Remove(this);
            _queue.CompleteAdding();
        }

        public void loginRepository(RCallbacks callbacks, string appVersion, string user, string password, string cnnctPt)
        {
            lock (Server.Gate)
            {
                _callbacks = callbacks;
                Server.Load();
                if (Plant(ConnectionId.Repository, cnnctPt, user, password))
                {
                    var agreements = new AgreementListInfo { Agreements = Server.FindUser(user, password).Agreements };
                    Post(cb => cb.AgreementList(agreements));
                }
            }
        }

        public void logoutRepository()
        {
            lock (Server.Gate) _plants.Remove(ConnectionId.Repository);
        }

        /// <summary>
        /// Logs in each plant whose connection point is set, then sends the account list. A user
        /// has one live session: a login closes the plants of that user's older session.
        /// </summary>
        public void login(RCallbacks callbacks, string appVersion, string mdUser, string mdPassword, string mdCnnctPt,
                          string tsEnvKey, string tsUser, string tsPassword, string tsCnnctPt, string pnlCnnctPt,
                          string ihEnvKey, string ihUser, string ihPassword, string ihCnnctPt)
        {
            lock (Server.Gate)
            {
                _callbacks = callbacks;
                Server.Load();
                if (Server.FindUser(tsUser, tsPassword) != null)
                {
                    foreach (var older in Server.Engines.Where(e => e.User == tsUser).ToList())
                    {
                        foreach (var id in older._plants) older.Alert(id, AlertType.ConnectionClosed, "connection closed: " + tsUser + " logged in elsewhere");
                        older.Close();
                    }
                }
                User = tsUser;
                Plant(ConnectionId.MarketData, mdCnnctPt, mdUser, mdPassword);
                Plant(ConnectionId.PnL, pnlCnnctPt, tsUser, tsPassword);
                Plant(ConnectionId.History, ihCnnctPt, ihUser, ihPassword);
                if (Plant(ConnectionId.TradingSystem, tsCnnctPt, tsUser, tsPassword))
                {
                    Server.Engines.Add(this);
                    SendAccounts();
                }
            }
        }

        public void logout()
        {
            lock (Server.Gate)
            {
                _stopped = true;
                Close();
            }
        }

        public void shutdown() { logout(); }

        private void SendAccounts()
        {
            var user = Server.Data.Users.FirstOrDefault(u => u.User == User);
            var list = new AccountListInfo();
            foreach (var id in user?.Accounts ?? new List<string>())
            {
                var row = Server.FindAccount(id);
                if (row != null) list.Accounts.Add(row.Info());
            }
            Post(cb => cb.AccountList(list));
        }

        /// <summary>Reads the data file afresh and sends the user's account list again.</summary>
        public void getAccounts(string status)
        {
            lock (Server.Gate)
            {
                Server.Load();
                SendAccounts();
            }
        }

        public void getUserProfile(ConnectionId connId, object context)
        {
            lock (Server.Gate)
            {
                var mine = Server.Engines.Where(e => e.User == User).ToList();
                // MaxOrdersSessionCount, MaxPnlSessionCount and MaxMarketDataSessionCount are
                // fixed at 1 for every user, where R|API+ reports the limits the servers hold for
                // that user. The current counts come only from engines in this process.
                var info = new UserProfileInfo
                {
                    ConnId = connId,
                    CurrentOrdersSessionCount = mine.Count(e => e._plants.Contains(ConnectionId.TradingSystem)),
                    CurrentPnlSessionCount = mine.Count(e => e._plants.Contains(ConnectionId.PnL)),
                    CurrentMarketDataSessionCount = mine.Count(e => e._plants.Contains(ConnectionId.MarketData)),
                    MaxOrdersSessionCount = 1,
                    MaxPnlSessionCount = 1,
                    MaxMarketDataSessionCount = 1,
                };
                Post(cb => cb.UserProfile(info));
            }
        }

        // ── Market data and history ──────────────────────────

        /// <summary>Delivers the symbol's recorded data that the flags ask for, while it stays subscribed.</summary>
        public void subscribe(string exchange, string symbol, SubscriptionFlags flags, object context)
        {
            string key = exchange + "|" + symbol;
            _md[key] = flags;
            void post(Action<RCallbacks> call) { Post(cb => { if (_md.ContainsKey(key)) call(cb); }); }
            // The recorded data is posted once, at subscribe time, and no live update follows,
            // unlike R|API+, which keeps streaming while the symbol stays subscribed. A symbol
            // that the data file lacks gets no callback at all.
            lock (Server.Gate)
            {
                var m = Server.FindMarket(exchange, symbol);
                if (m == null) return;
                if ((flags & SubscriptionFlags.Prints) != 0)
                    foreach (var t in m.Trades) post(cb => cb.TradePrint(t));
                if ((flags & SubscriptionFlags.Best) != 0)
                {
                    var bid = m.Bids.OrderByDescending(b => b.Price).FirstOrDefault();
                    var ask = m.Asks.OrderBy(a => a.Price).FirstOrDefault();
                    if (bid != null) post(cb => cb.BestBidQuote(bid));
                    if (ask != null) post(cb => cb.BestAskQuote(ask));
                }
                if ((flags & SubscriptionFlags.Settlement) != 0 && m.Settlement != null)
                    post(cb => cb.SettlementPrice(m.Settlement));
                if ((flags & SubscriptionFlags.Quotes) != 0)
                {
                    // One batch: bids best first, then asks best first.
                    var levels = m.Bids.OrderByDescending(b => b.Price).Cast<QuoteInfo>().Concat(m.Asks.OrderBy(a => a.Price)).ToList();
                    for (int i = 0; i < levels.Count; i++)
                    {
                        var u = levels.Count == 1 ? UpdateType.Solo : i == 0 ? UpdateType.Begin : i == levels.Count - 1 ? UpdateType.End : UpdateType.Middle;
                        if (levels[i] is BidInfo)
                        {
                            var b = Server.Copy<BidInfo>(levels[i]);
                            b.UpdateType = u;
                            post(cb => cb.BidQuote(b));
                        }
                        else
                        {
                            var a = Server.Copy<AskInfo>(levels[i]);
                            a.UpdateType = u;
                            post(cb => cb.AskQuote(a));
                        }
                    }
                }
            }
        }

        public void unsubscribe(string exchange, string symbol)
        {
            _md.TryRemove(exchange + "|" + symbol, out _);
        }

        public void rebuildBook(string exchange, string symbol, object context)
        {
            lock (Server.Gate)
            {
                var m = Server.FindMarket(exchange, symbol);
                if (m == null) return;
                var book = new OrderBookInfo { Symbol = m.Symbol, Exchange = m.Exchange, Bids = m.Bids.ToList(), Asks = m.Asks.ToList() };
                Post(cb => cb.LimitOrderBook(book));
            }
        }

        public void replayBars(ReplayBarParams bars)
        {
            lock (Server.Gate)
            {
                foreach (var bar in Server.Bars(bars)) Post(cb => cb.Bar(bar));
                var end = new BarReplayInfo { Context = bars.Context, Symbol = bars.Symbol, Exchange = bars.Exchange };
                Post(cb => cb.BarReplay(end));
            }
        }

        // ── Accounts, PnL and orders ─────────────────────────

        public void subscribeOrder(AccountInfo account)
        {
            lock (Server.Gate) OrderAccounts.Add(account.AccountId);
        }

        public void subscribePnl(AccountInfo account)
        {
            lock (Server.Gate) PnlAccounts.Add(account.AccountId);
        }

        public void replayPnl(AccountInfo account, object context)
        {
            lock (Server.Gate)
            {
                var info = new PnlReplayInfo { Account = account, PnlInfoList = Server.PnlRows(account) };
                Post(cb => cb.PnlReplay(info));
            }
        }

        public void replayOpenOrders(AccountInfo account, object context)
        {
            lock (Server.Gate)
            {
                var info = new OrderReplayInfo { Account = account, Orders = Server.OrdersOf(account, true) };
                Post(cb => cb.OpenOrderReplay(info));
            }
        }

        /// <summary>
        /// startSsboe and endSsboe are ignored: every order this process holds for the account
        /// comes back, where R|API+ limits the replay to that time window.
        /// </summary>
        public void replayAllOrders(AccountInfo account, int startSsboe, int endSsboe, object context)
        {
            lock (Server.Gate)
            {
                var info = new OrderReplayInfo { Account = account, Orders = Server.OrdersOf(account, false) };
                Post(cb => cb.OrderReplay(info));
            }
        }

        /// <summary>
        /// The date is only echoed in the reply. The orders are those placed since this process
        /// started, not the orders of that past date that R|API+ would return.
        /// </summary>
        public void replayHistoricalOrders(AccountInfo account, string date, object context)
        {
            lock (Server.Gate)
            {
                var info = new OrderReplayInfo { Account = account, Date = date, Orders = Server.OrdersOf(account, false) };
                Post(cb => cb.OrderReplay(info));
            }
        }

        public void replayExecutions(AccountInfo account, int startSsboe, int endSsboe, object context)
        {
            lock (Server.Gate)
            {
                var info = new ExecutionReplayInfo
                {
                    Account = account,
                    Executions = Server.Fills.Where(f => f.Account.AccountId == account.AccountId && f.Ssboe >= startSsboe && f.Ssboe <= endSsboe).ToList(),
                };
                Post(cb => cb.ExecutionReplay(info));
            }
        }

        public void subscribeTradeRoute(string fcmId, string ibId, object context)
        {
            lock (Server.Gate)
            {
                foreach (var route in Server.Data.TradeRoutes.Where(r => r.FcmId == fcmId && r.IbId == ibId))
                    Post(cb => cb.TradeRoute(route));
            }
        }

        public void listTradeRoutes(object context)
        {
            lock (Server.Gate)
            {
                var info = new TradeRouteListInfo { TradeRoutes = Server.Data.TradeRoutes.ToList() };
                Post(cb => cb.TradeRouteList(info));
            }
        }

        /// <summary>
        /// Every order is taken: trade route, entry type and the account's risk limits are not
        /// checked, where R|API+'s order servers can reject an order on them.
        /// </summary>
        public void sendOrder(OrderParams order)
        {
            lock (Server.Gate) Server.Place(order);
        }

        public void modifyOrder(ModifyOrderParams order)
        {
            lock (Server.Gate) Server.Modify(order);
        }

        public void cancelOrder(AccountInfo account, string orderNum, string entryType, string tradeRoute, string userMsg, string userTag, object context)
        {
            lock (Server.Gate) Server.Cancel(account, orderNum);
        }

        public void cancelAllOrders(AccountInfo account, string entryType, string tradeRoute, string userMsg)
        {
            lock (Server.Gate)
            {
                foreach (var o in Server.OrdersOf(account, true)) Server.Cancel(account, o.OrderNum);
            }
        }

        /// <summary>Sends the offsetting market order for the net position in the symbol, or in every symbol.</summary>
        public void exitPosition(AccountInfo account, string exchange, string symbol, string entryType, string tradeRoute,
                                 string duration, string userMsg, string userTag, object context)
        {
            lock (Server.Gate)
            {
                foreach (var row in Server.PnlRows(account))
                {
                    long net = row.Position.Value;
                    if (row.Symbol == null || net == 0) continue;
                    if (!string.IsNullOrEmpty(symbol) && symbol != row.Symbol) continue;
                    if (!string.IsNullOrEmpty(exchange) && exchange != row.Exchange) continue;
                    Server.Place(new MarketOrderParams
                    {
                        Account = account,
                        Exchange = row.Exchange,
                        Symbol = row.Symbol,
                        BuySellType = net > 0 ? Constants.BUY_SELL_TYPE_SELL : Constants.BUY_SELL_TYPE_BUY,
                        Qty = (int)Math.Abs(net),
                        TradeRoute = tradeRoute,
                        Duration = duration ?? Constants.ORDER_DURATION_DAY,
                        EntryType = entryType,
                        UserMsg = userMsg,
                    });
                }
            }
        }
    }
}
