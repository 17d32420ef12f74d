/*
 * Checks the market data the bridge reports from its sample data: best bid and ask, trades,
 * settlement, depth snapshots and replayed bars. Each test starts its own Bridge and connects.
 * Because the Bridge keeps every line, events emitted during connect or a request can still be
 * read after the call returns. Error cases are checked at the end of each test through the error
 * message the request returns.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaLio.Tests
{
    public class MarketDataTests
    {
        [Fact]
        public void SubscribeDeliversPrintsAndBestQuotes()
        {
            using var b = new Bridge();
            // Passing exchange and symbol to connect subscribes at once, so bid, ask and trade
            // events follow without a subscribe call.
            var sid = b.Connect(new { exchange = "CME", symbol = "ESZ6" });
            Assert.Equal(6001.25, (double)b.Event("bid")["price"]);
            Assert.Equal(6001.5, (double)b.Event("ask")["price"]);
            // Events does not wait, so this count covers only the trades received by the time the
            // ask event was read.
            var trades = b.Events("trade");
            Assert.Equal(9, trades.Count);
            // The array is typed double, so the size and ssboe are compared as doubles.
            Assert.Equal(new[] { 6010.0, 3, 1796913010 }, new[] { (double)trades[0]["price"], (double)trades[0]["size"], (double)trades[0]["ssboe"] });
            Assert.Equal("B", (string)trades[0]["aggressorSide"]);

            b.Result("subscribe", new { sessionId = sid, exchange = "CME", symbol = "NOPE" });
            b.Result("subscribe", new { sessionId = sid, exchange = "CME", symbol = "NQZ6" });
            Assert.Equal(21500.0, (double)b.Event("trade", d => (string)d["symbol"] == "NQZ6")["price"]);
            Assert.Empty(b.Events("trade", d => (string)d["symbol"] == "NOPE"));
            // Leaving out exchange makes the request fail with an error message, not an event.
            Assert.Equal("subscribe requires exchange + symbol", b.Error("subscribe", new { sessionId = sid, symbol = "ESZ6" }));
        }

        [Fact]
        public void SubscribeExtraAccumulatesAndRebuildsTheBook()
        {
            using var b = new Bridge();
            var sid = b.Connect();
            // The first subscribeExtra for a symbol reports resubscribed true.
            var first = b.Result("subscribeExtra", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", settlement = true });
            Assert.True((bool)first["resubscribed"]);
            Assert.Equal(6008.5, (double)b.Event("settlement")["price"]);

            // This request asks only for depth, yet it reports settlement true: the flags set by
            // earlier calls accumulate.
            var second = b.Result("subscribeExtra", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", depth = true });
            Assert.True((bool)second["settlement"]);
            Assert.True((bool)second["resubscribed"]);
            var book = b.Event("status", d => (string)d["phase"] == "book");
            Assert.Equal(3, (int)book["bids"]);
            // The quote batch is applied whole before its one snapshot; bids come best first.
            var depth = b.Event("depth");
            Assert.Equal(new[] { 6001.25, 6001.0, 6000.75 }, depth["bids"].Select(l => (double)l[0]));
            Assert.Equal(new[] { 6001.5, 6001.75, 6002.0 }, depth["asks"].Select(l => (double)l[0]));
            // bidTotal is the summed size over the bid levels, 63 for these three.
            Assert.Equal(63, (long)depth["bidTotal"]);
            // skip 1 waits for a second depth snapshot after the first.
            b.Event("depth", skip: 1);

            var again = b.Result("subscribeExtra", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", settlement = true });
            // Asking again for settlement, which is already held, leaves the subscription as it
            // is, so resubscribed is false and depth stays on.
            Assert.False((bool)again["resubscribed"]);
            Assert.True((bool)again["depth"]);
            Assert.Equal("subscribeExtra requires exchange + symbol", b.Error("subscribeExtra", new { sessionId = sid, exchange = "CME" }));
        }

        [Fact]
        public void ReplayBarsBuildsBarsFromTheTrades()
        {
            using var b = new Bridge();
            var sid = b.Connect(new { enableHistory = true });
            b.Result("replayBars", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", type = "minute", period = 1, startSsboe = 1796999400, endSsboe = 1796999580, reqId = "m1" });
            Assert.Equal("m1", (string)b.Event("barReplayEnd")["reqId"]);
            var bars = b.Events("bar", d => (string)d["reqId"] == "m1");
            // One-minute bars over this range start 60 seconds apart: 1796999400, 1796999460 and
            // 1796999520.
            Assert.Equal(new[] { 1796999400, 1796999460, 1796999520 }, bars.Select(d => (int)d["startSsboe"]));
            Assert.Equal(new[] { 6000.0, 6001.25, 5999.5, 5999.5 }, new[] { "open", "high", "low", "close" }.Select(k => (double)bars[0][k]));
            // The first bar's volume is its buy and sell volume added: 3 + 3 = 6.
            Assert.Equal(new[] { 6L, 3L, 3L }, new[] { "volume", "buyVolume", "sellVolume" }.Select(k => (long)bars[0][k]));

            // Thirty-second bars over the first minute give two bars of volume 3 each, which
            // matches the 6 of the one-minute bar above.
            b.Result("replayBars", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", type = "second", period = 30, startSsboe = 1796999400, endSsboe = 1796999460, reqId = "s30" });
            b.Event("barReplayEnd", d => (string)d["reqId"] == "s30");
            Assert.Equal(new[] { 3L, 3L }, b.Events("bar", d => (string)d["reqId"] == "s30").Select(d => (long)d["volume"]));

            // Daily bars are requested by date strings instead of ssboe bounds, and each bar
            // reports its date.
            b.Result("replayBars", new { sessionId = sid, exchange = "CME", symbol = "ESZ6", type = "daily", startDate = "20261210", endDate = "20261211", reqId = "d" });
            b.Event("barReplayEnd", d => (string)d["reqId"] == "d");
            var days = b.Events("bar", d => (string)d["reqId"] == "d");
            Assert.Equal(new[] { "20261210", "20261211" }, days.Select(d => (string)d["date"]));
            Assert.Equal(new[] { 6015.25, 6008.5 }, new[] { (double)days[0]["high"], (double)days[0]["close"] });

            // A second connection on the same bridge without enableHistory; replayBars then fails.
            var noHistory = b.Connect();
            Assert.Equal("history plant not logged in", b.Error("replayBars", new { sessionId = noHistory, exchange = "CME", symbol = "ESZ6" }));
        }
    }
}
