// Stand-in for the bank's QR payment gateway, which can't be reached here: it is not the bank.
// It decrypts and verifies what Api sends, keeps orders and refunds in memory and answers
// the four calls encrypted and signed the way Api.DecryptResponse reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Stubs
{
    public class BankGateway : IDisposable
    {
        private const string Algorithm = "SM4/CBC/PKCS7Padding";
        private static readonly byte[] Iv = Encoding.UTF8.GetBytes("0000000000000000");
        private static readonly byte[] UserId = Encoding.UTF8.GetBytes("1234567812345678");

        private readonly HttpListener _listener = new HttpListener();
        private readonly AsymmetricCipherKeyPair _bankKeyPair;
        private readonly AsymmetricKeyParameter _merchantPublicKey;
        private readonly List<JObject> _orders = new List<JObject>();
        private readonly List<(JObject Order, JObject Refund)> _refunds = new List<(JObject, JObject)>();
        private int _sequence;

        public static void Main(string[] args)
        {
            using (var gateway = new BankGateway(args.Length > 0 ? args[0] : "http://127.0.0.1:8090/"))
            {
                Console.WriteLine("Bank gateway stand-in listening on " + string.Join(" ", gateway._listener.Prefixes));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public BankGateway(string prefix)
        {
            string keys = Path.Combine(AppContext.BaseDirectory, "keys");
            _bankKeyPair = GmUtil.LoadKeyPair(Path.Combine(keys, "bank.crt"), Path.Combine(keys, "bank.key"), "");
            _merchantPublicKey = new X509CertificateParser()
                .ReadCertificate(File.ReadAllBytes(Path.Combine(keys, "merchant.crt"))).GetPublicKey();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    string body = Handle(context.Request, response);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            JObject call;
            try
            {
                byte[] sessionKey = GmUtil.Sm2Decrypt(
                    new byte[] { 0x04 }.Concat(Convert.FromBase64String(request.Headers["encryptSessionKey"])).ToArray(),
                    (ECPrivateKeyParameters)_bankKeyPair.Private);
                string body = new StreamReader(request.InputStream).ReadToEnd();
                byte[] plain = GmUtil.Sm4DecryptCBC(sessionKey, Convert.FromBase64String(body), Iv, Algorithm);
                if (!GmUtil.VerifySm3WithSm2(plain, UserId, Convert.FromBase64String(request.Headers["signature"]), _merchantPublicKey))
                {
                    return Refuse("SIGNATURE", "signature does not verify");
                }
                call = JObject.Parse(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex)
            {
                return Refuse("DECRYPT", "request can't be decrypted: " + ex.Message);
            }

            JObject data;
            switch (request.Headers["tranCode"])
            {
                case "QrLaasApiService:tradeMicro": data = Pay(call); break;
                case "QrLaasApiService:tradeQuery": data = Query(call); break;
                case "QrLaasApiService:tradeRefund": data = Refund(call); break;
                case "QrLaasApiService:tradeRefundQuery": data = RefundQuery(call); break;
                default: return Refuse("TRANCODE", "unknown tranCode " + request.Headers["tranCode"]);
            }

            byte[] answer = Encoding.UTF8.GetBytes(new JObject
            {
                ["code"] = "AAAAAAA",
                ["message"] = "success",
                ["data"] = data
            }.ToString(Formatting.None));
            byte[] answerKey = GmUtil.CreateKey();
            response.Headers["encryptSessionKey"] = Convert.ToBase64String(ToDer(GmUtil.Sm2Encrypt(answerKey, _merchantPublicKey)));
            response.Headers["signature"] = Convert.ToBase64String(GmUtil.SignSm3WithSm2(answer, UserId, _bankKeyPair.Private));
            return Convert.ToBase64String(GmUtil.Sm4EncryptCBC(answerKey, answer, Iv, Algorithm));
        }

        /// <summary>
        /// 04 || x || y || C3 || C2 as DER: SEQUENCE { INTEGER x, INTEGER y, OCTET STRING C3, OCTET STRING C2 }
        /// </summary>
        public static byte[] ToDer(byte[] c1c3c2)
        {
            return new DerSequence(
                new DerInteger(new BigInteger(1, c1c3c2, 1, 32)),
                new DerInteger(new BigInteger(1, c1c3c2, 33, 32)),
                new DerOctetString(c1c3c2.Skip(65).Take(32).ToArray()),
                new DerOctetString(c1c3c2.Skip(97).ToArray())).GetEncoded();
        }

        private static string Refuse(string code, string message)
        {
            return new JObject { ["code"] = code, ["message"] = message }.ToString(Formatting.None);
        }

        private JObject Pay(JObject call)
        {
            if (FindOrder(call) != null)
            {
                return Error("ORDERPAID", "order " + call["outTradeNo"] + " is already paid");
            }
            var order = new JObject
            {
                ["mchId"] = call["mchId"],
                ["outTradeNo"] = call["outTradeNo"],
                ["transactionId"] = NewId("T"),
                ["outTransactionId"] = NewId("W"),
                ["tradeType"] = "MICROPAY",
                ["totalFee"] = (int)call["totalFee"],
                ["authCode"] = call["authCode"],
                ["timeEnd"] = DateTime.Now.ToString("yyyyMMddHHmmss")
            };
            _orders.Add(order);
            return Success(order, new JObject { ["payResult"] = 0 });
        }

        private JObject Query(JObject call)
        {
            JObject order = FindOrder(call);
            if (order == null)
            {
                return Error("ORDERNOTEXIST", "order does not exist");
            }
            bool refunded = _refunds.Any(r => r.Order == order);
            return Success(order, new JObject
            {
                ["tradeState"] = refunded ? "REFUND" : "SUCCESS",
                ["tradeStateDesc"] = refunded ? "refunded" : "paid"
            });
        }

        private JObject Refund(JObject call)
        {
            JObject order = FindOrder(call);
            if (order == null)
            {
                return Error("ORDERNOTEXIST", "order does not exist");
            }
            if ((int)call["totalFee"] != (int)order["totalFee"])
            {
                return Error("TOTALFEEERROR", "totalFee does not match the order");
            }
            int remaining = (int)order["totalFee"] - _refunds.Where(r => r.Order == order).Sum(r => (int)r.Refund["refundFee"]);
            if ((int)call["refundFee"] <= 0 || (int)call["refundFee"] > remaining)
            {
                return Error("REFUNDFEEERROR", "refundFee exceeds the " + remaining + " left to refund");
            }
            var refund = new JObject
            {
                ["outRefundNo"] = call["outRefundNo"],
                ["refundId"] = NewId("R"),
                ["refundChannel"] = "ORIGINAL",
                ["refundFee"] = (int)call["refundFee"],
                ["refundStatus"] = "SUCCESS"
            };
            _refunds.Add((order, refund));
            return Success(order, refund);
        }

        private JObject RefundQuery(JObject call)
        {
            var found = _refunds.Where(r => Matches(call, r.Refund, "outRefundNo", "refundId")
                || Matches(call, r.Order, "outTradeNo", "transactionId")).ToList();
            if (found.Count == 0)
            {
                return Error("REFUNDNOTEXIST", "no refund found");
            }
            return Success(found[0].Order, new JObject
            {
                ["refundCount"] = found.Count,
                ["refunds"] = HttpUtility.JavaScriptStringEncode(new JArray(found.Select(r => r.Refund)).ToString(Formatting.None))
            });
        }

        private JObject FindOrder(JObject call)
        {
            return _orders.FirstOrDefault(o => Matches(call, o, "outTradeNo", "transactionId"));
        }

        private static bool Matches(JObject call, JObject item, params string[] fields)
        {
            return fields.Any(f => call[f] != null && (string)call[f] == (string)item[f]);
        }

        private string NewId(string prefix)
        {
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + (++_sequence).ToString("D6");
        }

        private static JObject Success(JObject order, JObject fields)
        {
            var data = new JObject { ["status"] = "0", ["resultCode"] = "0" };
            data.Merge(order);
            data.Merge(fields);
            return data;
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["status"] = "0", ["resultCode"] = "1", ["errCode"] = code, ["errMsg"] = message };
        }
    }
}
