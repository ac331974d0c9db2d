/*
 * A settable bag that example/Program.cs and the tests fill and pass to Api.TradeMicro. It has no
 * defaults or checks, so unset strings stay null and TotalFee stays 0.
 */
namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Model
{
    public class PaymentRequest
    {
        public string MchCreateIp { get; set; }
        public string AuthCode { get; set; }
        public string OutTradeNo { get; set; }
        public int TotalFee { get; set; }
        public string Body { get; set; }
        public string DeviceInfo { get; set; }
        public string DeviceLocation { get; set; }
        public string terminal_id { get; set; }
    }
}
