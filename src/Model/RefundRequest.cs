/*
 * The stub accepts a refund only when TotalFee equals the order's total and RefundFee is above
 * zero and no more than the amount not yet refunded.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class RefundRequest
    {
        public string OutRefundNo { get; set; }
        public string OpUserId { get; set; }
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public int TotalFee { get; set; }
        public int RefundFee { get; set; }
    }
}
