/*
 * Drives order entry, modification, cancellation, flattening and replay through the bridge, and
 * asserts on the fill, orderStatus, pnl and debug events it emits. Order builds placeOrder
 * arguments that default to account DEMO-1 on CME ESZ6. OrderNum reads the order number from an
 * open orderStatus of a given type. The Bridge keeps every line for its lifetime, so later waits
 * in a test use skip counts or an orderNum filter to pass over the events of earlier steps.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaLio.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Unset price and triggerPrice are serialized by Newtonsoft as JSON nulls, not left out.
        /// </summary>
        private static object Order(string sid, string type, string side = "buy", int qty = 1, double? price = null, double? triggerPrice = null, string account = "DEMO-1", string exchange = "CME", string symbol = "ESZ6")
        {
            return new { sessionId = sid, accountId = account, exchange, symbol, buySell = side, qty, orderType = type, price, triggerPrice };
        }

        private static string OrderNum(Bridge b, string type, int skip = 0)
        {
            // Matches only the "open" status of the given order type; skip picks a later order of
            // the same type.
            return (string)b.Event("orderStatus", d => (string)d["orderType"] == type && (string)d["status"] == "open", skip: skip)["orderNum"];
        }

        [Fact]
        public void MarketOrdersFillWithRunningFeeTotals()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            // The request result reports the side code: a buy comes back as "B".
            Assert.Equal("B", (string)b.Result("placeOrder", Order(sid, "MKT", qty: 2))["side"]);
            var fill = b.Event("fill");
            // A two-lot market buy fills at 6001.5 with commission 1.7 and fees 2.4.
            // commissionTotal equals the commission because this is the first fill.
            Assert.Equal(new[] { 6001.5, 2, 1.7, 2.4, 1.7 }, new[] { "fillPrice", "fillSize", "commission", "fees", "commissionTotal" }.Select(k => (double)fill[k]));
            b.Event("orderStatus", d => (string)d["status"] == "done filled");
            Assert.Equal(2, (long)b.Event("pnl", d => (string)d["symbol"] == "ESZ6" && (string)d["source"] == "update")["position"]);

            // "M" is accepted as a market order type, and a "short" side comes back as "SS".
            Assert.Equal("SS", (string)b.Result("placeOrder", Order(sid, "M", "short"))["side"]);
            var second = b.Event("fill", skip: 1);
            Assert.Equal("SS", (string)second["buySell"]);
            // The running total rises from 1.7 to 2.55, that is 0.85 for one lot, and fees from
            // 2.4 to 3.6, that is 1.2. The comparison is to 6 decimal places to absorb
            // floating-point rounding.
            Assert.Equal(2.55, (double)second["commissionTotal"], 6);
            Assert.Equal(3.6, (double)second["feesTotal"], 6);
        }

        [Fact]
        public void PlaceOrderRefusalsAndRoutes()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            // Each of these refusals returns an error from the request itself, with no order
            // event.
            Assert.Equal("qty must be > 0", b.Error("placeOrder", Order(sid, "MKT", qty: 0)));
            Assert.Equal("LMT order requires price", b.Error("placeOrder", Order(sid, "LMT")));
            Assert.Equal("STL order requires triggerPrice", b.Error("placeOrder", Order(sid, "STL", price: 6000)));
            Assert.Equal("unknown account: NOPE", b.Error("placeOrder", Order(sid, "MKT", account: "NOPE")));
            Assert.Equal("unsupported orderType: FOO", b.Error("placeOrder", Order(sid, "FOO")));

            // No route for NYMEX: the FCM/IB's CME route is taken; no price for the symbol rejects.
            b.Result("placeOrder", Order(sid, "MKT", exchange: "NYMEX", symbol: "CLF7"));
            // Here the request succeeds, and the failure comes as a later orderStatus with status
            // reject.
            Assert.Equal("CLF7", (string)b.Event("orderStatus", d => (string)d["status"] == "reject")["symbol"]);
            // "stop" is reported back as type STP, and "SL" as STL with its triggerPrice kept.
            b.Result("placeOrder", Order(sid, "stop", triggerPrice: 6020));
            b.Result("placeOrder", Order(sid, "SL", "sell", price: 5990, triggerPrice: 5991));
            OrderNum(b, "STP");
            Assert.Equal(5991.0, (double)b.Event("orderStatus", d => (string)d["orderType"] == "STL")["triggerPrice"]);

            var other = b.Connect(user: "noroute", password: "noroute-pass");
            // A user whose FCM has no trade route fails at the request, and the message names the
            // FCM.
            Assert.StartsWith("no trade route known for fcm=OtherFCM", b.Error("placeOrder", Order(other, "MKT", account: "OTHER-1")));
        }

        [Fact]
        public void ModifyCancelAndCancelAll()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            b.Result("placeOrder", Order(sid, "LMT", "sell", 2, price: 6010));
            var lmt = OrderNum(b, "LMT");
            // Only the price changes: the modify status keeps the sell side and the 2 unfilled.
            b.Result("modifyOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = lmt, orderType = "LMT", price = 6011 });
            var modified = b.Event("orderStatus", d => (string)d["status"] == "modify");
            Assert.Equal(6011.0, (double)modified["price"]);
            Assert.Equal("S", (string)modified["buySell"]);
            Assert.Equal(2, (long)modified["totalUnfilled"]);

            b.Result("placeOrder", Order(sid, "STP", triggerPrice: 6020));
            var stp = OrderNum(b, "STP");
            // A modify can change the trigger price and the quantity together; totalUnfilled
            // follows the new qty of 3.
            b.Result("modifyOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = stp, orderType = "STP", triggerPrice = 6021, qty = 3 });
            var stpModified = b.Event("orderStatus", d => (string)d["status"] == "modify" && (string)d["orderNum"] == stp);
            Assert.Equal(6021.0, (double)stpModified["triggerPrice"]);
            Assert.Equal(3, (long)stpModified["totalUnfilled"]);
            // The requested type, not the order's own type, decides the check: LMT without a price
            // is refused even for the stop's number.
            Assert.Equal("LMT modify requires price", b.Error("modifyOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = stp, orderType = "LMT" }));

            b.Result("cancelOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = lmt });
            b.Event("orderStatus", d => (string)d["status"] == "cancel" && (string)d["orderNum"] == lmt);
            b.Event("orderStatus", d => (string)d["status"] == "done cancelled" && (string)d["orderNum"] == lmt);
            // Cancelling an order that is already done still returns success as a request.
            b.Result("cancelOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = lmt });
            b.Result("modifyOrder", new { sessionId = sid, accountId = "DEMO-1", orderNum = lmt, orderType = "LMT", price = 6012 });
            // skip 1 waits until a second reject for this order has arrived, after the repeated
            // cancel and the modify of a cancelled order.
            b.Event("orderStatus", d => (string)d["status"] == "reject" && (string)d["orderNum"] == lmt, skip: 1);

            b.Result("cancelAllOrders", new { sessionId = sid, accountId = "DEMO-1" });
            // Cancel-all also reaches the stop order that was still working.
            b.Event("orderStatus", d => (string)d["status"] == "done cancelled" && (string)d["orderNum"] == stp);
        }

        [Fact]
        public void ExitPositionFlattensEverySymbol()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            b.Result("placeOrder", Order(sid, "MKT", qty: 2));
            b.Result("placeOrder", Order(sid, "MKT", "sell", symbol: "NQZ6"));
            // skip 1 waits for the second fill, so both entry orders have filled before the exit.
            b.Event("fill", skip: 1);
            b.Result("exitPosition", new { sessionId = sid, accountId = "DEMO-1" });
            // The exit adds one fill per open symbol, so the fourth fill means both have closed.
            b.Event("fill", skip: 3);
            // Fills past the first two are sorted by symbol because the order of the exit fills is
            // not asserted. Each exit fill takes the opposite side and the full size.
            Assert.Equal(new[] { ("ESZ6", "S", 2L), ("NQZ6", "B", 1L) },
                b.Events("fill").Skip(2).Select(f => ((string)f["symbol"], (string)f["buySell"], (long)f["fillSize"])).OrderBy(f => f.Item1));
            // The account row is the pnl row with no symbol. sellQty 3 is the NQZ6 sell of 1 plus
            // the ESZ6 exit sell of 2.
            var account = b.Event("pnl", d => d["symbol"] == null && (string)d["source"] == "update" && (long)d["position"] == 0 && (long)d["sellQty"] == 3);
            Assert.Equal(0.0, (double)account["closedPnl"]);
        }

        [Fact]
        public void ReplayOpenOrdersEmitsOnlyWorkingOrders()
        {
            using var b = new Bridge(new Dictionary<string, string> { ["PTR_REPLAY_FULL"] = "1" });
            var sid = b.Connect();
            b.Result("placeOrder", Order(sid, "LMT", price: 5990));
            b.Result("placeOrder", Order(sid, "MKT"));
            b.Event("fill");
            Assert.True((bool)b.Result("replayOpenOrders", new { sessionId = sid, accountId = "DEMO-1" })["queued"]);
            // The replay read two rows but emitted one: the limit order still works, while the
            // filled market order is left out.
            var all = b.Event("debug", d => (string)d["kind"] == "order-replay" && (int)d["rows"] == 2);
            Assert.Equal(1, (int)all["emitted"]);
            b.Event("debug", d => (string)d["kind"] == "order-replay-rpc-done");
            // Line, not Event, matches on data.source whatever the event name; the ?. lets lines
            // without data pass the predicate.
            var replayed = b.Line(l => (string)l["data"]?["source"] == "OrderReplay") ["data"];
            Assert.Equal("LMT", (string)replayed["orderType"]);
            Assert.Empty(b.Events("orderStatus", d => (string)d["source"] == "OrderReplay" && (string)d["orderType"] == "MKT"));
            Assert.Equal("unknown account: X", b.Error("replayOpenOrders", new { sessionId = sid, accountId = "X" }));
        }

        [Fact]
        public void ReplayOpenOrdersWhileOneRunsIsAlreadyInFlight()
        {
            using var b = new Bridge();
            var older = b.Connect();
            b.Connect();
            // Connecting again invalidates the older session.
            b.Event("sessionInvalidated");
            // The closed session's engine answers nothing, so its replay waits out the reply timeout.
            Assert.True((bool)b.Result("replayOpenOrders", new { sessionId = older, accountId = "DEMO-1" })["queued"]);
            // A second replay on the same session while the first still waits reports
            // alreadyInFlight instead of queueing again.
            Assert.True((bool)b.Result("replayOpenOrders", new { sessionId = older, accountId = "DEMO-1" })["alreadyInFlight"]);
        }

        [Fact]
        public void SubscribeOrder()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            // DEMO-2 is a known account for this login, so the subscription succeeds.
            Assert.True((bool)b.Result("subscribeOrder", new { sessionId = sid, accountId = "DEMO-2" })["ok"]);
            Assert.Equal("unknown account: X", b.Error("subscribeOrder", new { sessionId = sid, accountId = "X" }));
        }

        [Fact]
        public void PnlSweepAndFastPathReplayTheHeldAccount()
        {
            using var b = new Bridge(new Dictionary<string, string> { ["PTR_PNL_FAST_MS"] = "250" });
            var sid = b.Connect();
            b.Result("placeOrder", Order(sid, "MKT", qty: 2));
            // Replayed pnl rows come from the fast path, so the wait is held to 3 seconds.
            var row = b.Event("pnl", d => (string)d["source"] == "replay" && (string)d["symbol"] == "ESZ6", 3_000);
            Assert.Equal(6001.5, (double)row["avgOpenFillPrice"]);
            Assert.Equal(0.0, (double)row["openPnl"]);
            // skip 2 waits for a third replayed ESZ6 row, showing that the replay repeats.
            b.Event("pnl", d => (string)d["source"] == "replay" && (string)d["symbol"] == "ESZ6", 3_000, skip: 2);
            // The other account has so far been replayed once, unlike the account that holds the
            // position.
            Assert.Single(b.Events("pnl", d => (string)d["source"] == "replay" && (string)d["accountId"] == "DEMO-2"));
            Assert.Equal(2, (int)b.Event("debug", d => (string)d["kind"] == "pnl-refresh-tick", 8_000)["okCalls"]);
            // The account-level replay row, with no symbol, shows the two-lot position and the
            // balance.
            var account = b.Event("pnl", d => (string)d["source"] == "replay" && d["symbol"] == null && (long)d["position"] == 2);
            Assert.Equal(50000.0, (double)account["accountBalance"]);
        }

        [Fact]
        public void ExecutionsReplayAtConnectAndOnTheRepullTimer()
        {
            using var b = new Bridge();
            var first = b.Connect();
            b.Result("placeOrder", Order(first, "MKT", qty: 2));
            b.Event("fill");
            // The fill happens on the first session; the second session learns of it only through
            // execution replay.
            b.Result("disconnect", new { sessionId = first });

            var second = b.Connect();
            var exec = b.Event("execReplay");
            // The replayed execution carries the original fill's price 6001.5 and qty 2.
            Assert.Equal(new[] { 6001.5, 2 }, new[] { (double)exec["price"], (double)exec["qty"] });
            Assert.Equal(1.7, (double)b.Event("fill", d => (string)d["source"] == "ExecutionReplay")["commission"]);
            b.Event("pnl", d => d["symbol"] == null && (long?)d["position"] == 2);
            // The repull timer can take up to 70 seconds to tick; the tick names DEMO-1 as a
            // phantom account.
            Assert.Equal("DEMO-1", (string)b.Event("status", d => (string)d["phase"] == "exec-repull-TICK", 70_000)["phantomAccounts"]);
            // A second execReplay shows that the timer replays the same execution again.
            b.Event("execReplay", skip: 1);
            // The replayed fill counts once in the fee totals, however often it is replayed.
            b.Result("placeOrder", Order(second, "MKT"));
            // A null source picks out live fills; skip 1 passes over the first session's fill. The
            // total is 1.7 for the replayed fill, counted once, plus 0.85 for this lot, which
            // gives 2.55.
            Assert.Equal(2.55, (double)b.Event("fill", d => d["source"] == null, skip: 1)["commissionTotal"], 6);
        }
    }
}
