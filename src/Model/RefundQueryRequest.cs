/*
 * The stub gateway returns refunds matching any set field: OutRefundNo or RefundId of a refund, or
 * OutTradeNo or TransactionId of its order.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class RefundQueryRequest
    {
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public string OutRefundNo { get; set; }
        public string RefundId { get; set; }
    }
}
