/*
 * Result of Api.TradeQuery. With the stub gateway, TradeState is SUCCESS for a paid order and
 * REFUND once it has any refund. For an unknown order, tests expect ErrCode to be set and Message
 * to equal ErrMsg.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class QueryResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public string ResultCode { get; set; }
        public string MchId { get; set; }
        public string TradeState { get; set; }
        public string TradeStateDesc { get; set; }
        public string TradeType { get; set; }
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public string OutTransactionId { get; set; }
        public int TotalFee { get; set; }
        public string TimeEnd { get; set; }
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
    }
}
