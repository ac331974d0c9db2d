/*
 * Result of Api.TradeMicro as the tests read it. On success Status and ResultCode are "0" and the
 * order's fields are filled. When the gateway refuses the request itself, tests expect Status "1"
 * and a Message that includes the gateway's text.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class PaymentResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public string ResultCode { get; set; }
        public string NeedQuery { get; set; }
        public string MchId { get; set; }
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public string OutTransactionId { get; set; }
        public string TradeType { get; set; }
        public string TimeEnd { get; set; }
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public int PayResult { get; set; }
        public int TotalFee { get; set; }
    }
}
