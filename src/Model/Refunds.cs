/*
 * One entry of a refund query. In the stub gateway each entry is an accepted refund, and its
 * RefundStatus is always SUCCESS.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class Refunds
    {
        public string OutRefundNo { get; set; }
        public string RefundId { get; set; }
        public string RefundChannel { get; set; }
        public int RefundFee { get; set; }
        public string RefundStatus { get; set; }
    }
}
