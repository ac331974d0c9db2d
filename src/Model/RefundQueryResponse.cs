/*
 * Result of Api.TradeRefundQuery. The stub sends its refund list as one escaped JSON string under
 * refunds. The tests read the entries through Refund, in the order the refunds were made, with
 * RefundCount giving how many there are.
 */
using System.Collections.Generic;

namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class RefundQueryResponse
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public string ResultCode { get; set; }
        public string MchId { get; set; }
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
        public string OutTransactionId { get; set; }
        public int RefundCount { get; set; }
        public string TradeType { get; set; }
        public string Refunds { get; set; }
        public List<Refunds> Refund { get; set; }
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
    }
}
