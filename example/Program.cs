/*
 * Pays, queries, refunds and queries refunds in that order, because the query and refund calls
 * only find an order that the payment call has already recorded. One outTradeNo links all four
 * calls. Each response object is printed as indented JSON, whether it reports success or an error.
 */
using System;
using System.IO;
using System.Linq;
using NORVADEX.Pay.EvroLin.ZXYHPAY;
using NORVADEX.Pay.EvroLin.ZXYHPAY.Model;
using Newtonsoft.Json;

// Pays an order, queries it, refunds part of it and queries the refunds, against the
// gateway given as first argument (README: the stand-in in stubs/BankGateway).
string keys = Path.Combine(AppContext.BaseDirectory, "keys");
// Keeps only the certificate's Base64 body. The lines starting with "-----" are dropped and the
// rest are joined without separators.
string bankCert = string.Concat(File.ReadLines(Path.Combine(keys, "bank.crt")).Where(l => !l.StartsWith("-----")));
var api = new Api("M100001", args.Length > 0 ? args[0] : "http://127.0.0.1:8090/",
    Path.Combine(keys, "merchant.key"), Path.Combine(keys, "merchant.crt"), bankCert, "1", "2", "3");

// The order number changes only once per second. Two runs in the same second send the same number,
// and the stub gateway's Pay refuses a repeated order with ORDERPAID.
string outTradeNo = "EX" + DateTime.Now.ToString("yyyyMMddHHmmss");
Print("TradeMicro", api.TradeMicro(new PaymentRequest
{
    MchCreateIp = "127.0.0.1", AuthCode = "134567890123456789", OutTradeNo = outTradeNo,
    TotalFee = 1000, Body = "example", terminal_id = "T001"
}));
Print("TradeQuery", api.TradeQuery(new QueryRequest { OutTradeNo = outTradeNo }));
Print("TradeRefund", api.TradeRefund(new RefundRequest
{
    OutRefundNo = outTradeNo + "R1", OutTradeNo = outTradeNo, TotalFee = 1000, RefundFee = 300
}));
Print("TradeRefundQuery", api.TradeRefundQuery(new RefundQueryRequest { OutTradeNo = outTradeNo }));

static void Print(string call, object response)
{
    Console.WriteLine(call + ": " + JsonConvert.SerializeObject(response, Formatting.Indented));
}
