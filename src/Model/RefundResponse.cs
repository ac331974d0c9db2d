/*
 * Result of Api.TradeRefund. On success it carries the order's fields plus the new refund's
 * number, ID and fee. For a refused refund, tests expect Status "1", ErrCode set and Message equal
 * to ErrMsg.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class RefundResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public string ResultCode { get; set; }
        public string MchId { get; set; }
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public string OutTransactionId { get; set; }
        public string OutRefundNo { get; set; }
        public string RefundId { get; set; }
        public string RefundChannel { get; set; }
        public int RefundFee { get; set; }
        public string TradeType { get; set; }
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
    }
}
