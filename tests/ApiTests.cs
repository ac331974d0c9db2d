/*
 * Tests Api end to end against the stub BankGateway running in this process on a loopback port.
 * GatewayFixture starts one gateway for the class, and its in-memory orders and refunds are shared
 * by every test. Each test therefore pays with a new GUID-based order number and builds refunds on
 * that order alone. The last test checks the SM2 ciphertext DER round trip directly, without the
 * gateway.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NORVADEX.Pay.EvroLin.ZXYHPAY.Model;
using NORVADEX.Pay.EvroLin.ZXYHPAY.Stubs;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace NORVADEX.Pay.EvroLin.ZXYHPAY.Tests
{
    public class GatewayFixture : IDisposable
    {
        public static readonly string Keys = Path.Combine(AppContext.BaseDirectory, "keys");
        private readonly string _url;
        private readonly BankGateway _gateway;

        public GatewayFixture()
        {
            // Port 0 lets the system choose a free port. The probe is stopped before the gateway
            // binds that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // The constructor is already listening and serving when it returns, so an Api can call
            // it at once.
            _gateway = new BankGateway(_url);
        }

        /// <summary>
        /// merchantKey picks which key and certificate files sign the requests. "bank" gives a pair
        /// the gateway does not hold as the merchant's.
        /// </summary>
        public Api NewApi(string merchantKey = "merchant")
        {
            string bankCert = string.Concat(File.ReadLines(Path.Combine(Keys, "bank.crt")).Where(l => !l.StartsWith("-----")));
            return new Api("M100001", _url, Path.Combine(Keys, merchantKey + ".key"), Path.Combine(Keys, merchantKey + ".crt"),
                bankCert, "1", "2", "3");
        }

        public void Dispose()
        {
            _gateway.Dispose();
        }
    }

    public class ApiTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture _fixture;
        private readonly Api _api;

        public ApiTests(GatewayFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new ApiTests for every test, so each test gets its own Api while all
            // of them share the fixture's gateway.
            _api = fixture.NewApi();
        }

        private PaymentResponse Pay(int totalFee)
        {
            return _api.TradeMicro(new PaymentRequest
            {
                MchCreateIp = "127.0.0.1", AuthCode = "134567890123456789", OutTradeNo = "O" + Guid.NewGuid().ToString("N"),
                TotalFee = totalFee, Body = "mug 12\" \\ blue", terminal_id = "T001"
            });
        }

        private RefundResponse Refund(PaymentResponse paid, int refundFee)
        {
            return _api.TradeRefund(new RefundRequest
            {
                OutRefundNo = "R" + Guid.NewGuid().ToString("N"), OutTradeNo = paid.OutTradeNo,
                TotalFee = paid.TotalFee, RefundFee = refundFee
            });
        }

        [Fact]
        public void PayRecordsTheOrder()
        {
            PaymentResponse paid = Pay(1000);

            Assert.Equal("0", paid.Status);
            Assert.Equal("0", paid.ResultCode);
            Assert.Equal("M100001", paid.MchId);
            Assert.Equal(1000, paid.TotalFee);
            Assert.StartsWith("O", paid.OutTradeNo);
            Assert.False(string.IsNullOrEmpty(paid.TransactionId));
        }

        [Fact]
        public void QueryFindsThePaidOrderByTransactionId()
        {
            PaymentResponse paid = Pay(500);

            // OutTradeNo stays null, so the gateway matches on TransactionId alone.
            QueryResponse found = _api.TradeQuery(new QueryRequest { TransactionId = paid.TransactionId });

            Assert.Equal("0", found.Status);
            Assert.Equal("SUCCESS", found.TradeState);
            Assert.Equal(paid.OutTradeNo, found.OutTradeNo);
            Assert.Equal(500, found.TotalFee);
        }

        [Fact]
        public void RefundPaysBackPartOfTheOrder()
        {
            PaymentResponse paid = Pay(1000);

            RefundResponse refund = Refund(paid, 300);

            Assert.Equal("0", refund.Status);
            Assert.Equal(300, refund.RefundFee);
            Assert.Equal(paid.TransactionId, refund.TransactionId);
            Assert.False(string.IsNullOrEmpty(refund.RefundId));
        }

        [Fact]
        public void RefundQueryListsEveryRefundOfTheOrder()
        {
            PaymentResponse paid = Pay(1000);
            RefundResponse first = Refund(paid, 300);
            RefundResponse second = Refund(paid, 200);

            RefundQueryResponse found = _api.TradeRefundQuery(new RefundQueryRequest { OutTradeNo = paid.OutTradeNo });

            Assert.Equal("0", found.Status);
            Assert.Equal(2, found.RefundCount);
            // The gateway lists refunds in the order they were added, so 300 comes before 200.
            Assert.Equal(new[] { first.OutRefundNo, second.OutRefundNo }, found.Refund.Select(r => r.OutRefundNo));
            Assert.Equal(new[] { 300, 200 }, found.Refund.Select(r => r.RefundFee));
        }

        [Fact]
        public void RefundOverWhatRemainsFailsWithTheGatewaysMessage()
        {
            PaymentResponse paid = Pay(1000);
            // After 800 of 1000 is refunded, 200 remains, so a refund of 300 breaks the gateway's
            // limit.
            Refund(paid, 800);

            RefundResponse refused = Refund(paid, 300);

            // The gateway answers with status "0" and resultCode "1". The test expects the
            // response's Status to be "1" and Message to repeat ErrMsg.
            Assert.Equal("1", refused.Status);
            Assert.False(string.IsNullOrEmpty(refused.ErrCode));
            Assert.Equal(refused.ErrMsg, refused.Message);
        }

        [Fact]
        public void QueryOfAnUnknownOrderCarriesTheError()
        {
            QueryResponse unknown = _api.TradeQuery(new QueryRequest { OutTradeNo = "NO" + Guid.NewGuid().ToString("N") });

            Assert.False(string.IsNullOrEmpty(unknown.ErrCode));
            Assert.False(string.IsNullOrEmpty(unknown.Message));
            Assert.Equal(unknown.ErrMsg, unknown.Message);
        }

        [Fact]
        public void MerchantKeyTheGatewayDoesNotHoldIsRefused()
        {
            // Signing with the bank's key fails verification against the merchant certificate, so
            // the gateway answers with an unencrypted SIGNATURE refusal.
            Api stranger = _fixture.NewApi("bank");

            // Only two fields are set, because verification fails before any request field is
            // read.
            PaymentResponse refused = stranger.TradeMicro(new PaymentRequest { OutTradeNo = "X1", TotalFee = 1 });

            Assert.Equal("1", refused.Status);
            Assert.StartsWith("HTTP请求失败", refused.Message);
            Assert.Contains("signature does not verify", refused.Message);
        }

        [Fact]
        public void Asn1CiphertextWithPaddedOrShortCoordinatesDecrypts()
        {
            var merchant = GmUtil.LoadKeyPair(Path.Combine(GatewayFixture.Keys, "merchant.crt"),
                Path.Combine(GatewayFixture.Keys, "merchant.key"), "");
            byte[] key = GmUtil.CreateKey();
            bool padded = false, shortened = false;
            // x and y are random. A first byte of 0x80 or more (chance 1/2) makes DER add a pad
            // byte. A zero first byte followed by one below 0x80 (chance 1/512 per coordinate,
            // about 1/256 per ciphertext) makes DER shorten the integer. Missing the short case in
            // 5000 tries has odds near e^-19.5.
            for (int i = 0; i < 5000 && !(padded && shortened); i++)
            {
                byte[] cipher = GmUtil.Sm2Encrypt(key, merchant.Public);
                // Index 0 holds 0x04, x starts at index 1 and y at index 33.
                bool hasPadding = cipher[1] >= 0x80 || cipher[33] >= 0x80;
                bool isShort = (cipher[1] == 0 && cipher[2] < 0x80) || (cipher[33] == 0 && cipher[34] < 0x80);
                if (!hasPadding && !isShort)
                {
                    // A ciphertext with neither case tests nothing new, so it is skipped.
                    continue;
                }
                padded |= hasPadding;
                shortened |= isShort;
                byte[] plain = GmUtil.Sm2CipherAsn1ToPlainByteArray(BankGateway.ToDer(cipher));
                // The exact bytes must come back, which shows the pad is stripped and the dropped
                // zeros are restored.
                Assert.Equal(cipher, plain);
                Assert.Equal(key, GmUtil.Sm2Decrypt(plain, (ECPrivateKeyParameters)merchant.Private));
            }
            // Fails if 5000 encryptions never produced both cases.
            Assert.True(padded && shortened);
        }
    }
}
