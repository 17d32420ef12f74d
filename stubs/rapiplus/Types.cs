// Stand-in for R|API+ (rapiplus.dll, namespace com.omnesys.rapi), which no registry serves.
// Written from the bridge's calls alone: only the types and members that src/RithmicSession.cs
// uses. The engine and the in-process servers behind it are in Engine.cs and Server.cs.
using System;
using System.Collections.Generic;

namespace com.omnesys.rapi
{
    public enum ConnectionId { MarketData, TradingSystem, PnL, History, Repository }

    public enum AlertType { LoginComplete, LoginFailed, ConnectionBroken, ConnectionClosed }

    public enum UpdateType { Solo, Begin, Middle, End, Clear }

    public enum BarType { Minute, Second, Daily }

    [Flags]
    public enum SubscriptionFlags { Prints = 1, Best = 2, Quotes = 4, Settlement = 8 }

    public static class Constants
    {
        public const string DEFAULT_ENVIRONMENT_KEY = "default";
        public const string BUY_SELL_TYPE_BUY = "B";
        public const string BUY_SELL_TYPE_SELL = "S";
        public const string BUY_SELL_TYPE_SELL_SHORT = "SS";
        public const string ORDER_DURATION_DAY = "DAY";
    }

    /// <summary>An optional value: Use when it holds a value, Clear when it was cleared.</summary>
    public struct Ignorable<T>
    {
        public Ignorable(T value) { Value = value; Use = true; Clear = false; Ignore = false; }
        public T Value { get; set; }
        public bool Use { get; set; }
        public bool Clear { get; set; }
        public bool Ignore { get; set; }
    }

    public sealed class REngineParams
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public AdmCallbacks AdmCallbacks { get; set; }
        public string DmnSrvrAddr { get; set; }
        public string DomainName { get; set; }
        public string LicSrvrAddr { get; set; }
        public string LocBrokAddr { get; set; }
        public string LoggerAddr { get; set; }
        public string LogFilePath { get; set; }
    }

    public sealed class AlertInfo
    {
        public AlertType AlertType { get; set; }
        public ConnectionId ConnectionId { get; set; }
        public string Message { get; set; }
        public int RpCode { get; set; }
    }

    public sealed class AgreementInfo
    {
        public bool Mandatory { get; set; }
        public string Status { get; set; }
        public string EndUserAcceptanceStatus { get; set; }
    }

    public sealed class AgreementListInfo
    {
        public List<AgreementInfo> Agreements { get; set; } = new List<AgreementInfo>();
    }

    public sealed class RmsInfo
    {
        public string Status { get; set; }
        public string Currency { get; set; }
        public double LossLimit { get; set; }
        public double BuyLimit { get; set; }
        public double SellLimit { get; set; }
    }

    public sealed class AccountInfo
    {
        public AccountInfo(string fcmId, string ibId, string accountId) { FcmId = fcmId; IbId = ibId; AccountId = accountId; }
        public string FcmId { get; }
        public string IbId { get; }
        public string AccountId { get; }
        public string AccountName { get; set; }
        public RmsInfo RmsInfo { get; set; }
        public object AutoLiquidateInfo { get; set; }
    }

    public sealed class AccountListInfo
    {
        public List<AccountInfo> Accounts { get; set; } = new List<AccountInfo>();
    }

    public sealed class AccountUpdateInfo
    {
        public AccountInfo Account { get; set; }
        public string Action { get; set; }
    }

    public sealed class UserProfileInfo
    {
        public ConnectionId ConnId { get; set; }
        public int CurrentOrdersSessionCount { get; set; }
        public int MaxOrdersSessionCount { get; set; }
        public int CurrentPnlSessionCount { get; set; }
        public int MaxPnlSessionCount { get; set; }
        public int CurrentMarketDataSessionCount { get; set; }
        public int MaxMarketDataSessionCount { get; set; }
    }

    // ── Market data and history ──────────────────────────
    public sealed class TradeInfo
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public double Price { get; set; }
        public long Size { get; set; }
        public string AggressorSide { get; set; }
        public int Ssboe { get; set; }
    }

    public class QuoteInfo
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public double Price { get; set; }
        public long Size { get; set; }
        public UpdateType UpdateType { get; set; }
    }

    public sealed class BidInfo : QuoteInfo { }

    public sealed class AskInfo : QuoteInfo { }

    public sealed class OrderBookInfo
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public int RpCode { get; set; }
        public List<BidInfo> Bids { get; set; }
        public List<AskInfo> Asks { get; set; }
    }

    public sealed class SettlementPriceInfo
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public double Price { get; set; }
        public string Date { get; set; }
        public string PriceType { get; set; }
        public int Ssboe { get; set; }
    }

    public sealed class ReplayBarParams
    {
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public object Context { get; set; }
        public BarType Type { get; set; }
        public int SpecifiedMinutes { get; set; }
        public int SpecifiedSeconds { get; set; }
        public int StartSsboe { get; set; }
        public int EndSsboe { get; set; }
        public string StartCcyymmdd { get; set; }
        public string EndCcyymmdd { get; set; }
    }

    public sealed class BarInfo
    {
        public object Context { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public BarType Type { get; set; }
        public int StartSsboe { get; set; }
        public int EndSsboe { get; set; }
        public double OpenPrice { get; set; }
        public double HighPrice { get; set; }
        public double LowPrice { get; set; }
        public double ClosePrice { get; set; }
        public double SettlementPrice { get; set; } = double.NaN;
        public long Volume { get; set; }
        public string SpecifiedDate { get; set; }
        public bool BuyerAsAggressorVolumeFlag { get; set; }
        public long BuyerAsAggressorVolume { get; set; }
        public bool SellerAsAggressorVolumeFlag { get; set; }
        public long SellerAsAggressorVolume { get; set; }
    }

    public sealed class BarReplayInfo
    {
        public object Context { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public int RpCode { get; set; }
    }

    // ── PnL ──────────────────────────────────────────────
    public sealed class PnlInfo
    {
        public AccountInfo Account { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public int Ssboe { get; set; }
        public Ignorable<long> Position { get; set; }
        public Ignorable<double> AvgOpenFillPrice { get; set; }
        public Ignorable<double> OpenPnl { get; set; }
        public Ignorable<double> ClosedPnl { get; set; }
        public Ignorable<double> AccountBalance { get; set; }
        public Ignorable<double> CashOnHand { get; set; }
        public Ignorable<double> MarginBalance { get; set; }
        public Ignorable<double> AvailableBuyingPower { get; set; }
        public Ignorable<double> LongExposure { get; set; }
        public Ignorable<double> ShortExposure { get; set; }
        public Ignorable<long> BuyQty { get; set; }
        public Ignorable<long> SellQty { get; set; }
        public Ignorable<long> BuyWorkingQty { get; set; }
        public Ignorable<long> SellWorkingQty { get; set; }
    }

    public sealed class PnlReplayInfo
    {
        public AccountInfo Account { get; set; }
        public int RpCode { get; set; }
        public List<PnlInfo> PnlInfoList { get; set; }
    }

    public sealed class SodReport
    {
        public AccountInfo Account { get; set; }
    }

    // ── Orders ───────────────────────────────────────────
    public class OrderParams
    {
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string BuySellType { get; set; }
        public int Qty { get; set; }
        public string TradeRoute { get; set; }
        public string Duration { get; set; }
        public string EntryType { get; set; }
        public string UserMsg { get; set; }
    }

    public sealed class MarketOrderParams : OrderParams { }

    public sealed class LimitOrderParams : OrderParams
    {
        public double Price { get; set; }
    }

    public sealed class StopMarketOrderParams : OrderParams
    {
        public double TriggerPrice { get; set; }
    }

    public sealed class StopLimitOrderParams : OrderParams
    {
        public double Price { get; set; }
        public double TriggerPrice { get; set; }
    }

    public class ModifyOrderParams
    {
        public AccountInfo Account { get; set; }
        public string OrderNum { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string BuySellType { get; set; }
        public int Qty { get; set; }
        public string TradeRoute { get; set; }
        public string Duration { get; set; }
        public string EntryType { get; set; }
    }

    public sealed class ModifyLimitOrderParams : ModifyOrderParams
    {
        public double Price { get; set; }
    }

    public sealed class ModifyStopMarketOrderParams : ModifyOrderParams
    {
        public double TriggerPrice { get; set; }
    }

    public sealed class ModifyStopLimitOrderParams : ModifyOrderParams
    {
        public double Price { get; set; }
        public double TriggerPrice { get; set; }
    }

    /// <summary>What every order report carries; a price or trigger price the order lacks is unset.</summary>
    public class OrderReport
    {
        public AccountInfo Account { get; set; }
        public string OrderNum { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public string BuySellType { get; set; }
        public string OrderType { get; set; }
        public string OrderDuration { get; set; }
        public Ignorable<double> PriceToFill { get; set; }
        public Ignorable<double> TriggerPrice { get; set; }
        public long TotalFilled { get; set; }
        public long TotalUnfilled { get; set; }
        public double AvgFillPrice { get; set; }
        public double FillPrice { get; set; }
        public long FillSize { get; set; }
        public string ExchOrdId { get; set; }
        public string ReportType { get; set; }
        public string Text { get; set; }
        public string UserMsg { get; set; }
        public string UserTag { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }
    }

    public sealed class OrderStatusReport : OrderReport { }

    public sealed class OrderFillReport : OrderReport
    {
        public double Commission { get; set; }
        public double Fees { get; set; }
    }

    public sealed class OrderCancelReport : OrderReport { }

    public sealed class OrderFailureReport : OrderReport { }

    public sealed class OrderRejectReport : OrderReport { }

    public sealed class OrderBustReport : OrderReport { }

    public sealed class OrderTriggerPulledReport : OrderReport { }

    public sealed class OrderModifyReport : OrderReport { }

    public sealed class OrderNotModifiedReport : OrderReport { }

    /// <summary>An order line: Status "open" while working, "complete" once CompletionReason is set.</summary>
    public sealed class LineInfo : OrderReport
    {
        public string Status { get; set; }
        public string CompletionReason { get; set; }
        public long Filled => TotalFilled;
        public long Unfilled => TotalUnfilled;
    }

    public sealed class OrderReplayInfo
    {
        public AccountInfo Account { get; set; }
        public string Date { get; set; }
        public int RpCode { get; set; }
        public List<LineInfo> Orders { get; set; }
    }

    public sealed class ExecutionReplayInfo
    {
        public AccountInfo Account { get; set; }
        public List<OrderFillReport> Executions { get; set; }
    }

    public sealed class BracketInfo
    {
        public AccountInfo Account { get; set; }
        public string OrderNum { get; set; }
        public List<LineInfo> Targets { get; set; }
        public List<LineInfo> Stops { get; set; }
    }

    public sealed class BracketReplayInfo
    {
        public AccountInfo Account { get; set; }
        public int RpCode { get; set; }
        public List<BracketInfo> Brackets { get; set; }
    }

    public sealed class TradeRouteInfo
    {
        public string FcmId { get; set; }
        public string IbId { get; set; }
        public string Exchange { get; set; }
        public string TradeRoute { get; set; }
        public string Status { get; set; }
    }

    public sealed class TradeRouteListInfo
    {
        public List<TradeRouteInfo> TradeRoutes { get; set; }
    }

    // ── Callbacks ────────────────────────────────────────
    public abstract class AdmCallbacks
    {
        /// <summary>
        /// Nothing in this stub calls it: REngine never reads the AdmCallbacks it is given, while
        /// R|API+ delivers engine-level alerts through this method.
        /// </summary>
        public virtual void Alert(AlertInfo info) { }
    }

    /// <summary>Session callbacks; the engine calls them on its own thread, one at a time.</summary>
    public abstract class RCallbacks
    {
        public virtual void Alert(AlertInfo info) { }
        public virtual void AgreementList(AgreementListInfo info) { }
        public virtual void AccountList(AccountListInfo info) { }
        public virtual void AccountUpdate(AccountUpdateInfo info) { }
        public virtual void UserProfile(UserProfileInfo info) { }
        public virtual void TradePrint(TradeInfo info) { }
        public virtual void BestBidQuote(BidInfo info) { }
        public virtual void BestAskQuote(AskInfo info) { }
        public virtual void BidQuote(BidInfo info) { }
        public virtual void AskQuote(AskInfo info) { }
        public virtual void LimitOrderBook(OrderBookInfo info) { }
        public virtual void SettlementPrice(SettlementPriceInfo info) { }
        public virtual void Bar(BarInfo info) { }
        public virtual void BarReplay(BarReplayInfo info) { }
        public virtual void PnlUpdate(PnlInfo info) { }
        public virtual void PnlReplay(PnlReplayInfo info) { }
        public virtual void SodUpdate(SodReport report) { }
        public virtual void StatusReport(OrderStatusReport report) { }
        public virtual void FillReport(OrderFillReport report) { }
        public virtual void CancelReport(OrderCancelReport report) { }
        public virtual void FailureReport(OrderFailureReport report) { }
        public virtual void RejectReport(OrderRejectReport report) { }
        public virtual void BustReport(OrderBustReport report) { }
        public virtual void TriggerPulledReport(OrderTriggerPulledReport report) { }
        public virtual void ModifyReport(OrderModifyReport report) { }
        public virtual void NotModifiedReport(OrderNotModifiedReport report) { }
        public virtual void OtherReport(OrderReport report) { }
        public virtual void LineUpdate(LineInfo info) { }
        public virtual void OrderReplay(OrderReplayInfo info) { }
        public virtual void OpenOrderReplay(OrderReplayInfo info) { }
        public virtual void ExecutionReplay(ExecutionReplayInfo info) { }
        public virtual void BracketUpdate(BracketInfo info) { }
        public virtual void BracketReplay(BracketReplayInfo info) { }
        public virtual void TradeRoute(TradeRouteInfo info) { }
        public virtual void TradeRouteList(TradeRouteListInfo info) { }
    }
}
