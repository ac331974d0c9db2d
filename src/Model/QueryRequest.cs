/*
 * Names an order by OutTradeNo or TransactionId. The stub gateway matches on whichever of the two
 * is set.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class QueryRequest
    {
        public string OutTradeNo { get; set; }
        public string TransactionId { get; set; }
    }
}
