// Stand-in for the Rithmic servers behind R|API+, played in process and shared by every REngine
// in it: the users, accounts, trade routes and markets of a JSON data file (RAPIPLUS_STUB_DATA,
// else sample-data.json beside this library), and the orders, fills and positions made since start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace com.omnesys.rapi
{
    internal sealed class StubData
    {
        public List<UserRow> Users = new List<UserRow>();
        public List<AccountRow> Accounts = new List<AccountRow>();
        public List<TradeRouteInfo> TradeRoutes = new List<TradeRouteInfo>();
        public List<MarketRow> Markets = new List<MarketRow>();
    }

    internal sealed class UserRow
    {
        public string User;
        public string Password;
        public List<string> Accounts = new List<string>();
        public List<AgreementInfo> Agreements = new List<AgreementInfo>();
    }

    internal sealed class AccountRow
    {
        public string AccountId;
        public string AccountName;
        public string FcmId;
        public string IbId;
        public RmsInfo RmsInfo;
        public double Balance;
        public double CommissionPerContract;
        public double FeesPerContract;

        public AccountInfo Info() { return new AccountInfo(FcmId, IbId, AccountId) { AccountName = AccountName, RmsInfo = RmsInfo }; }
    }

    internal sealed class MarketRow
    {
        public string Exchange;
        public string Symbol;
        public double PointValue = 1;
        /// <summary>Recorded trades, oldest first; the last one's price is the market price.</summary>
        public List<TradeInfo> Trades = new List<TradeInfo>();
        public List<BidInfo> Bids = new List<BidInfo>();
        public List<AskInfo> Asks = new List<AskInfo>();
        public SettlementPriceInfo Settlement;
    }

    internal static class Server
    {
        internal static readonly object Gate = new object();
        internal static StubData Data;
        internal static readonly List<REngine> Engines = new List<REngine>();
        internal static readonly List<LineInfo> Orders = new List<LineInfo>();
        internal static readonly List<OrderFillReport> Fills = new List<OrderFillReport>();
        private static int _lastOrderNum = 100000;

        /// <summary>
        /// Report times have whole-second precision. Usecs is never set on any report here, so it
        /// stays 0, where R|API+ fills it with the microseconds.
        /// </summary>
        private static int Now { get { return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        internal static StubData Load()
        {
            var path = Environment.GetEnvironmentVariable("RAPIPLUS_STUB_DATA");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "sample-data.json");
            var d = JsonConvert.DeserializeObject<StubData>(File.ReadAllText(path));
            foreach (var m in d.Markets)
            {
                foreach (var t in m.Trades) { t.Symbol = m.Symbol; t.Exchange = m.Exchange; }
                foreach (var q in m.Bids.Cast<QuoteInfo>().Concat(m.Asks)) { q.Symbol = m.Symbol; q.Exchange = m.Exchange; }
                if (m.Settlement != null) { m.Settlement.Symbol = m.Symbol; m.Settlement.Exchange = m.Exchange; }
            }
            return Data = d;
        }

        internal static UserRow FindUser(string user, string password)
        {
            return Data.Users.FirstOrDefault(u => u.User == user && u.Password == password);
        }

        internal static AccountRow FindAccount(string accountId)
        {
            return Data.Accounts.FirstOrDefault(a => a.AccountId == accountId);
        }

        internal static MarketRow FindMarket(string exchange, string symbol)
        {
            return Data.Markets.FirstOrDefault(m => m.Exchange == exchange && m.Symbol == symbol);
        }

        /// <summary>A new T with every property that T and the source share, copied.</summary>
        internal static T Copy<T>(object src) where T : new()
        {
            var r = new T();
            foreach (var p in typeof(T).GetProperties())
            {
                var from = src.GetType().GetProperty(p.Name);
                if (p.CanWrite && from != null) p.SetValue(r, from.GetValue(src));
            }
            return r;
        }

        private static void ToOrderSubscribers(string accountId, Action<RCallbacks> call)
        {
            foreach (var e in Engines.Where(e => e.OrderAccounts.Contains(accountId))) e.Post(call);
        }

        /// <summary>Sends a snapshot of the order, as a T, to every engine subscribed to its account.</summary>
        private static void Report<T>(LineInfo o, Action<RCallbacks, T> call) where T : new()
        {
            var r = Copy<T>(o);
            ToOrderSubscribers(o.Account.AccountId, cb => call(cb, r));
        }

        private static void Finish(LineInfo o, string reason)
        {
            o.Status = "complete";
            o.CompletionReason = reason;
            o.Text = reason;
        }

        internal static List<LineInfo> OrdersOf(AccountInfo account, bool workingOnly)
        {
            return Orders.Where(o => o.Account.AccountId == account.AccountId && (!workingOnly || o.Status == "open"))
                         .Select(o => Copy<LineInfo>(o)).ToList();
        }

        /// <summary>Takes the order as working; a market order fills at once at the last trade price.</summary>
        internal static void Place(OrderParams p)
        {
            var o = new LineInfo
            {
                Account = p.Account,
                OrderNum = (++_lastOrderNum).ToString(),
                Symbol = p.Symbol,
                Exchange = p.Exchange,
                BuySellType = p.BuySellType,
                OrderType = "MKT",
                OrderDuration = p.Duration,
                TotalUnfilled = p.Qty,
                UserMsg = p.UserMsg,
                ReportType = "status",
                Status = "open",
                Text = "open",
                Ssboe = Now,
            };
            if (p is LimitOrderParams l) { o.OrderType = "LMT"; o.PriceToFill = new Ignorable<double>(l.Price); }
            if (p is StopMarketOrderParams s) { o.OrderType = "STP"; o.TriggerPrice = new Ignorable<double>(s.TriggerPrice); }
            if (p is StopLimitOrderParams sl) { o.OrderType = "STL"; o.PriceToFill = new Ignorable<double>(sl.Price); o.TriggerPrice = new Ignorable<double>(sl.TriggerPrice); }
            Orders.Add(o);
            Report<OrderStatusReport>(o, (cb, r) => cb.StatusReport(r));
            Report<LineInfo>(o, (cb, r) => cb.LineUpdate(r));
            // Limit, stop and stop-limit orders stay working until they are cancelled: nothing
            // here fills or triggers them when the recorded prices cross, as an exchange would.
            if (o.OrderType != "MKT") return;

            // A market order fills in full at once, as one fill at the last recorded trade price.
            // There are no partial fills and no exchange order id, unlike a market order routed by
            // the real order servers.
            var last = FindMarket(o.Exchange, o.Symbol)?.Trades.LastOrDefault();
            if (last == null)
            {
                Finish(o, "rejected: no price for " + o.Symbol);
                Report<OrderRejectReport>(o, (cb, r) => cb.RejectReport(r));
                Report<LineInfo>(o, (cb, r) => cb.LineUpdate(r));
                return;
            }
            long qty = o.TotalUnfilled;
            o.FillPrice = o.AvgFillPrice = last.Price;
            o.FillSize = o.TotalFilled = qty;
            o.TotalUnfilled = 0;
            o.Ssboe = Now;
            Finish(o, "filled");
            var fill = Copy<OrderFillReport>(o);
            var acct = FindAccount(o.Account.AccountId);
            fill.Commission = qty * (acct?.CommissionPerContract ?? 0);
            fill.Fees = qty * (acct?.FeesPerContract ?? 0);
            Fills.Add(fill);
            ToOrderSubscribers(o.Account.AccountId, cb => cb.FillReport(fill));
            Report<LineInfo>(o, (cb, r) => cb.LineUpdate(r));
            var rows = PnlRows(o.Account).Where(r => r.Symbol == null || r.Symbol == o.Symbol).ToList();
            foreach (var e in Engines.Where(e => e.PnlAccounts.Contains(o.Account.AccountId)))
                foreach (var row in rows) e.Post(cb => cb.PnlUpdate(row));
        }

        /// <summary>Changes a working order in the fields that are given; price fields follow the modify's type.</summary>
        internal static void Modify(ModifyOrderParams m)
        {
            var o = Orders.FirstOrDefault(x => x.Account.AccountId == m.Account.AccountId && x.OrderNum == m.OrderNum);
            if (o == null || o.Status != "open")
            {
                var refused = new LineInfo { Account = m.Account, OrderNum = m.OrderNum, Text = "not modified: no working order " + m.OrderNum };
                Report<OrderNotModifiedReport>(refused, (cb, r) => cb.NotModifiedReport(r));
                return;
            }
            if (m is ModifyLimitOrderParams l) { o.OrderType = "LMT"; o.PriceToFill = new Ignorable<double>(l.Price); }
            if (m is ModifyStopMarketOrderParams s) { o.OrderType = "STP"; o.TriggerPrice = new Ignorable<double>(s.TriggerPrice); }
            if (m is ModifyStopLimitOrderParams sl) { o.OrderType = "STL"; o.PriceToFill = new Ignorable<double>(sl.Price); o.TriggerPrice = new Ignorable<double>(sl.TriggerPrice); }
            if (m.Qty > 0) o.TotalUnfilled = m.Qty - o.TotalFilled;
            if (!string.IsNullOrEmpty(m.BuySellType)) o.BuySellType = m.BuySellType;
            if (!string.IsNullOrEmpty(m.Duration)) o.OrderDuration = m.Duration;
            Report<OrderModifyReport>(o, (cb, r) => cb.ModifyReport(r));
        }

        internal static void Cancel(AccountInfo account, string orderNum)
        {
            var o = Orders.FirstOrDefault(x => x.Account.AccountId == account.AccountId && x.OrderNum == orderNum);
            if (o == null || o.Status != "open")
            {
                var rejected = new LineInfo { Account = account, OrderNum = orderNum, Text = "rejected: no working order " + orderNum };
                Report<OrderRejectReport>(rejected, (cb, r) => cb.RejectReport(r));
                return;
            }
            Finish(o, "cancelled");
            Report<OrderCancelReport>(o, (cb, r) => cb.CancelReport(r));
            Report<LineInfo>(o, (cb, r) => cb.LineUpdate(r));
        }

        private sealed class Position
        {
            public string Exchange, Symbol;
            public long Net, Bought, Sold, BuyWorking, SellWorking;
            public double Avg, Open, Closed;

            public PnlInfo Row(AccountInfo account)
            {
                return new PnlInfo
                {
                    Account = account,
                    Exchange = Exchange,
                    Symbol = Symbol,
                    Ssboe = Now,
                    Position = new Ignorable<long>(Net),
                    AvgOpenFillPrice = Net != 0 && Symbol != null ? new Ignorable<double>(Avg) : new Ignorable<double> { Clear = true },
                    OpenPnl = new Ignorable<double>(Open),
                    ClosedPnl = new Ignorable<double>(Closed),
                    BuyQty = new Ignorable<long>(Bought),
                    SellQty = new Ignorable<long>(Sold),
                    BuyWorkingQty = new Ignorable<long>(BuyWorking),
                    SellWorkingQty = new Ignorable<long>(SellWorking),
                };
            }
        }

        /// <summary>
        /// The account-level row (no symbol; its position counts the open contracts of every
        /// symbol, its balance is the data's plus closed P&amp;L), then a row per symbol traded or
        /// worked, from the fills in order and the last trade price.
        /// </summary>
        internal static List<PnlInfo> PnlRows(AccountInfo account)
        {
            var bySymbol = new Dictionary<string, Position>();
            Position at(string exchange, string symbol)
            {
                if (!bySymbol.TryGetValue(exchange + "|" + symbol, out var p))
                    bySymbol[exchange + "|" + symbol] = p = new Position { Exchange = exchange, Symbol = symbol };
                return p;
            }
            // Positions come only from fills made by this process since it started, so every
            // account begins flat, where R|API+ replays the positions the servers hold.
            foreach (var f in Fills.Where(f => f.Account.AccountId == account.AccountId))
            {
                var p = at(f.Exchange, f.Symbol);
                long q = f.BuySellType == Constants.BUY_SELL_TYPE_BUY ? f.FillSize : -f.FillSize;
                if (q > 0) p.Bought += q; else p.Sold -= q;
                if (p.Net == 0 || Math.Sign(p.Net) == Math.Sign(q))
                {
                    p.Avg = (p.Avg * Math.Abs(p.Net) + f.FillPrice * Math.Abs(q)) / (Math.Abs(p.Net) + Math.Abs(q));
                }
                else
                {
                    long closing = Math.Min(Math.Abs(p.Net), Math.Abs(q));
                    p.Closed += closing * (f.FillPrice - p.Avg) * Math.Sign(p.Net) * (FindMarket(f.Exchange, f.Symbol)?.PointValue ?? 1);
                    if (Math.Abs(q) > Math.Abs(p.Net)) p.Avg = f.FillPrice;
                }
                p.Net += q;
                if (p.Net == 0) p.Avg = 0;
            }
            foreach (var o in Orders.Where(o => o.Account.AccountId == account.AccountId && o.Status == "open"))
            {
                var p = at(o.Exchange, o.Symbol);
                if (o.BuySellType == Constants.BUY_SELL_TYPE_BUY) p.BuyWorking += o.TotalUnfilled; else p.SellWorking += o.TotalUnfilled;
            }
            var total = new Position();
            var rows = new List<PnlInfo> { null };
            foreach (var p in bySymbol.Values)
            {
                var m = FindMarket(p.Exchange, p.Symbol);
                p.Open = p.Net * ((m?.Trades.LastOrDefault()?.Price ?? p.Avg) - p.Avg) * (m?.PointValue ?? 1);
                rows.Add(p.Row(account));
                total.Net += Math.Abs(p.Net);
                total.Open += p.Open;
                total.Closed += p.Closed;
                total.Bought += p.Bought;
                total.Sold += p.Sold;
                total.BuyWorking += p.BuyWorking;
                total.SellWorking += p.SellWorking;
            }
            rows[0] = total.Row(account);
            rows[0].AccountBalance = new Ignorable<double>((FindAccount(account.AccountId)?.Balance ?? 0) + total.Closed);
            return rows;
        }

        /// <summary>
        /// Bars built from the symbol's recorded trades: minute and second bars of the period
        /// from StartSsboe up to EndSsboe, daily bars (UTC days) from StartCcyymmdd to EndCcyymmdd.
        /// </summary>
        internal static List<BarInfo> Bars(ReplayBarParams q)
        {
            var m = FindMarket(q.Exchange, q.Symbol);
            if (m == null) return new List<BarInfo>();
            bool daily = q.Type == BarType.Daily;
            int secs = daily ? 86400 : q.Type == BarType.Second ? q.SpecifiedSeconds : q.SpecifiedMinutes * 60;
            string day(int t) { return DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime.ToString("yyyyMMdd"); }
            bool inRange(TradeInfo t)
            {
                return daily
                    ? string.CompareOrdinal(day(t.Ssboe), q.StartCcyymmdd) >= 0 && string.CompareOrdinal(day(t.Ssboe), q.EndCcyymmdd) <= 0
                    : t.Ssboe >= q.StartSsboe && t.Ssboe < q.EndSsboe;
            }
            return m.Trades.Where(inRange).OrderBy(t => t.Ssboe).GroupBy(t => t.Ssboe - t.Ssboe % secs).Select(g => new BarInfo
            {
                Context = q.Context,
                Symbol = m.Symbol,
                Exchange = m.Exchange,
                Type = q.Type,
                StartSsboe = g.Key,
                EndSsboe = g.Key + secs,
                SpecifiedDate = daily ? day(g.Key) : null,
                OpenPrice = g.First().Price,
                HighPrice = g.Max(t => t.Price),
                LowPrice = g.Min(t => t.Price),
                ClosePrice = g.Last().Price,
                Volume = g.Sum(t => t.Size),
                BuyerAsAggressorVolumeFlag = true,
                BuyerAsAggressorVolume = g.Where(t => t.AggressorSide == "B").Sum(t => t.Size),
                SellerAsAggressorVolumeFlag = true,
                SellerAsAggressorVolume = g.Where(t => t.AggressorSide == "S").Sum(t => t.Size),
            }).ToList();
        }
    }
}
