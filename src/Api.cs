/*
 * Sends payment, order query, refund and refund query requests to one HTTP endpoint, with every
 * request and response protected by SM2/SM3/SM4 cryptography. Each public method builds a JSON
 * body by hand and passes it to SendRequest along with a tranCode. SendRequest encrypts the body
 * under a fresh SM4 session key, wraps that key with the peer's SM2 public key, signs the
 * plaintext with the merchant's own key, and posts the result. The response goes through
 * DecryptResponse, which unwraps the session key, decrypts and verifies the body, then hands the
 * inner data object to ParseResponseData. Failures at every stage come back as a response object
 * with Status "1" and a message, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Web;
using NORVADEX.Pay.EvroLin.ZXYHPAY.Model;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Newtonsoft.Json;

namespace NORVADEX.Pay.EvroLin.ZXYHPAY
{
    public class Api
    {
        /// <summary>
        /// Merchant number, used as mchId in every request body, as the merchantNo header, and as
        /// the fallback opUserId for refunds.
        /// </summary>
        private readonly string _merchantNo;
        private readonly string _baseUrl;
        private readonly string _privateKeyPath;
        private readonly string _publicCertPath;
        private readonly string _citicPublicCert;
        /// <summary>
        /// These three certificate numbers are copied verbatim into every request's headers by
        /// BuildHeaders.
        /// </summary>
        private readonly string _citicCertNo;
        private readonly string _coSignCertNo;
        private readonly string _coEncryptCertNo;
        /// <summary>
        /// The merchant's own SM2 key pair: the private half signs outgoing plaintext and decrypts
        /// the session key that comes back in each response.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _keyPair;
        /// <summary>
        /// Peer SM2 public key, rebuilt from raw X/Y coordinates; it wraps each outgoing SM4
        /// session key and verifies response signatures.
        /// </summary>
        private readonly AsymmetricKeyParameter _citicPublicKey;

        public Api(string merchantNo, string baseUrl, string privateKeyPath, string publicCertPath,
            string citicPublicCert, string citicCertNo, string coSignCertNo, string coEncryptCertNo)
        {
            _merchantNo = merchantNo;
            _baseUrl = baseUrl;
            _privateKeyPath = privateKeyPath;
            _publicCertPath = publicCertPath;
            _citicPublicCert = citicPublicCert;
            _citicCertNo = citicCertNo;
            _coSignCertNo = coSignCertNo;
            _coEncryptCertNo = coEncryptCertNo;

            // 初始化密钥
            _keyPair = GmUtil.LoadKeyPair(publicCertPath, privateKeyPath,"");
            // Key loading runs here, outside any try block, so any exception from it leaves the
            // constructor rather than turning into a Status "1" response later.
            _citicPublicKey = ProcessCiticPublicKey(citicPublicCert);
        }

        #region 业务方法

        /// <summary>
        /// 2.1-主扫交易接口
        /// </summary>
        public PaymentResponse TradeMicro(PaymentRequest request)
        {
            // Catches exceptions thrown while building or logging the body, for example a null
            // request. SendRequest reports its own failures through a different message prefix, so
            // the prefix shows which stage failed.
            try
            {
                string jsonData = BuildPaymentRequestJson(request);
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutTradeNo + "------支付请求报文：URL=" + _baseUrl + ", Data=" + jsonData);
                var response = SendRequest<PaymentResponse>(jsonData, request.OutTradeNo, "QrLaasApiService:tradeMicro");
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutTradeNo + "------支付响应报文： Data=" + JsonConvert.SerializeObject(response));
                return response;
            }
            catch (Exception ex)
            {
                return new PaymentResponse
                {
                    Status = "1",
                    Message = "请求异常: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 2.3-订单查询接口
        /// </summary>
        public QueryResponse TradeQuery(QueryRequest request)
        {
            try
            {
                string jsonData = BuildQueryRequestJson(request);
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutTradeNo + "------查询请求报文：URL=" + _baseUrl + ", Data=" + jsonData);
                // Falls back to TransactionId only when OutTradeNo is null; an empty OutTradeNo is
                // passed through as it is.
                var response = SendRequest<QueryResponse>(jsonData, request.OutTradeNo ?? request.TransactionId, "QrLaasApiService:tradeQuery");
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutTradeNo + "------查询响应报文： Data=" + JsonConvert.SerializeObject(response));
                return response;
            }
            catch (Exception ex)
            {
                return new QueryResponse
                {
                    Status = "1",
                    Message = "请求异常: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 2.4-退款接口
        /// </summary>
        public RefundResponse TradeRefund(RefundRequest request)
        {
            try
            {
                string jsonData = BuildRefundRequestJson(request);
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutRefundNo + "------退款请求报文：URL=" + _baseUrl + ", Data=" + jsonData);
                var response = SendRequest<RefundResponse>(jsonData, request.OutRefundNo, "QrLaasApiService:tradeRefund");
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutRefundNo + "------退款响应报文： Data=" + JsonConvert.SerializeObject(response));
                return response;
            }
            catch (Exception ex)
            {
                return new RefundResponse
                {
                    Status = "1",
                    Message = "请求异常: " + ex.Message
                };
            }
        }

        /// <summary>
        /// 2.5-退款查询接口
        /// </summary>
        public RefundQueryResponse TradeRefundQuery(RefundQueryRequest request)
        {
            try
            {
                string jsonData = BuildRefundQueryRequestJson(request);
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutRefundNo + "------退款查询请求报文：URL=" + _baseUrl + ", Data=" + jsonData);
                // As in TradeQuery, RefundId is used only when OutRefundNo is null, not when it is
                // empty.
                var response = SendRequest<RefundQueryResponse>(jsonData, request.OutRefundNo ?? request.RefundId, "QrLaasApiService:tradeRefundQuery");
                Common.LoggerHelper.LogDebug("ZXYHPAY", request.OutRefundNo + "------退款查询响应报文： Data=" + JsonConvert.SerializeObject(response));
                return response;
            }
            catch (Exception ex)
            {
                return new RefundQueryResponse
                {
                    Status = "1",
                    Message = "请求异常: " + ex.Message
                };
            }
        }
        #endregion

        #region 私有方法

        private string BuildPaymentRequestJson(PaymentRequest request)
        {
            // The JSON is assembled as text. Every base field ends with a comma because
            // terminalInfo is always the last field and closes the object without one.
            var sb = new StringBuilder();
            sb.Append("{");

            // 构建基础字段
            sb.AppendFormat("\"mchCreateIp\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.MchCreateIp));
            // The merchant number is inserted without JavaScriptStringEncode, unlike the
            // request-supplied fields.
            sb.AppendFormat("\"mchId\":\"{0}\",", _merchantNo);
            sb.AppendFormat("\"authCode\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.AuthCode));
            sb.AppendFormat("\"outTradeNo\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.OutTradeNo));
            // totalFee is sent as a quoted string here, while the refund body sends its amounts as
            // bare numbers.
            sb.AppendFormat("\"totalFee\":\"{0}\",", request.TotalFee);
            sb.AppendFormat("\"body\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.Body));

            // 可选字段
            if (!string.IsNullOrEmpty(request.DeviceInfo))
            {
                sb.AppendFormat("\"deviceInfo\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.DeviceInfo));
            }

            // 构建terminalInfo JSON
            string terminalInfoJson = string.Format(
                "{{\\\"terminal_type\\\":\\\"11\\\",\\\"location\\\":\\\"{0}\\\",\\\"serial_num\\\":\\\"234567891122445588663344\\\",\\\"terminal_id\\\":\\\""+HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(request.terminal_id))+"\\\",\\\"app_version\\\":\\\"1.000000\\\"}}",
                HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(request.DeviceLocation ?? "+30.123456/+104.124567"))
            );

            sb.AppendFormat("\"terminalInfo\":\"{0}\"", terminalInfoJson);
            sb.Append("}");

            return sb.ToString();
        }

        private string BuildQueryRequestJson(QueryRequest request)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            // mchId always comes first, so each optional field adds a leading comma. If both
            // identifiers are empty, the body is just the mchId object.
            sb.AppendFormat("\"mchId\":\"{0}\"", _merchantNo);

            if (!string.IsNullOrEmpty(request.OutTradeNo))
            {
                sb.AppendFormat(",\"outTradeNo\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.OutTradeNo));
            }

            if (!string.IsNullOrEmpty(request.TransactionId))
            {
                sb.AppendFormat(",\"transactionId\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.TransactionId));
            }

            sb.Append("}");
            return sb.ToString();
        }

        private string BuildRefundRequestJson(RefundRequest request)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"mchId\":\"{0}\",", _merchantNo);
            sb.AppendFormat("\"outRefundNo\":\"{0}\",", HttpUtility.JavaScriptStringEncode(request.OutRefundNo));
            // totalFee and refundFee are written unquoted, so they appear as JSON numbers.
            sb.AppendFormat("\"totalFee\":{0},", request.TotalFee);
            sb.AppendFormat("\"refundFee\":{0},", request.RefundFee);
            // ?? replaces only a null OpUserId with the merchant number; an empty string is sent
            // as it is.
            sb.AppendFormat("\"opUserId\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.OpUserId ?? _merchantNo));

            if (!string.IsNullOrEmpty(request.OutTradeNo))
            {
                sb.AppendFormat(",\"outTradeNo\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.OutTradeNo));
            }

            if (!string.IsNullOrEmpty(request.TransactionId))
            {
                sb.AppendFormat(",\"transactionId\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.TransactionId));
            }

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Adds each of the four identifiers only when it is non-empty, so any combination from
        /// none to all four can be sent.
        /// </summary>
        private string BuildRefundQueryRequestJson(RefundQueryRequest request)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.AppendFormat("\"mchId\":\"{0}\"", _merchantNo);

            if (!string.IsNullOrEmpty(request.OutTradeNo))
            {
                sb.AppendFormat(",\"outTradeNo\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.OutTradeNo));
            }

            if (!string.IsNullOrEmpty(request.TransactionId))
            {
                sb.AppendFormat(",\"transactionId\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.TransactionId));
            }

            if (!string.IsNullOrEmpty(request.OutRefundNo))
            {
                sb.AppendFormat(",\"outRefundNo\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.OutRefundNo));
            }

            if (!string.IsNullOrEmpty(request.RefundId))
            {
                sb.AppendFormat(",\"refundId\":\"{0}\"", HttpUtility.JavaScriptStringEncode(request.RefundId));
            }

            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// The order of steps is: new SM4 key, encrypt the body, wrap the key, sign the plaintext,
        /// add headers, POST, then decrypt. Any exception before DecryptResponse, including
        /// WebException for non-success HTTP status codes, ends in the catch below; DecryptResponse
        /// handles its own errors.
        /// </summary>
        private T SendRequest<T>(string jsonData, string serialNo,string tranCode) where T : class, new()
        {
            try
            {
                // 1. 生成和加密密钥
                byte[] sm4Key = GmUtil.CreateKey();

                // 2. 加密请求数据
                byte[] dataBytes = Encoding.UTF8.GetBytes(jsonData);
                // The IV is sixteen ASCII '0' characters, which is 16 bytes of 0x30 and matches
                // the 16-byte SM4 block size. DecryptResponse uses the same bytes, so the two must
                // stay in step.
                byte[] iv = Encoding.UTF8.GetBytes("0000000000000000");
                // PKCS7 padding lets plaintext of any length be encrypted; a 20-byte body, for
                // example, is padded to 32 bytes.
                byte[] encryptedData = GmUtil.Sm4EncryptCBC(sm4Key, dataBytes, iv, "SM4/CBC/PKCS7Padding");


                // 4. 加密sm4Key
                string encryptedSessionKey = EncryptSessionKey(sm4Key);

                // 5. 生成签名
                string signature = GenerateSignature(dataBytes);

                // 6. 构建HTTP请求
                var httpHeaders = BuildHeaders(signature, encryptedSessionKey, serialNo, tranCode);

                var request = (HttpWebRequest)WebRequest.Create(_baseUrl);
                request.Method = "POST";
                request.ContentType = "application/json";
                // The default is 20 seconds. If the "TimeOut" app setting is missing or not an
                // integer, int.Parse throws, the empty catch swallows it, and 20 stays; a setting
                // of "35" gives a 35000 ms timeout.
                int TimeOut = 20;
                try
                {
                    TimeOut = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("TimeOut"));
                }
                catch { }
                request.Timeout = TimeOut * 1000;

                foreach (var header in httpHeaders)
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                // The wire body is the Base64 text of the SM4 ciphertext, sent as UTF-8 bytes.
                var base64Data = Encoding.UTF8.GetBytes(Convert.ToBase64String(encryptedData));
                // ContentLength has to be set before GetRequestStream is called, and it counts the
                // Base64 bytes, not the raw ciphertext.
                request.ContentLength = base64Data.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(base64Data, 0, base64Data.Length);
                }

                // 7. 获取响应
                using (var response = request.GetResponse())
                {
                    // The wrapped session key and the signature for the response come back in
                    // headers, which DecryptResponse needs alongside the body.
                    string responseEncryptSessionKey = response.Headers["encryptSessionKey"];
                    string responseSignature = response.Headers["signature"];
                    Common.LoggerHelper.LogDebug("ZXYHPAY-responseSignature", "原始报文报文： Data=" + responseSignature);

                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string responseBody = reader.ReadToEnd();
                        // An encrypted body is Base64 text, so one that contains {"code": is taken
                        // to be a plain-JSON error. Throwing it moves the whole body into the
                        // catch's message.
                        if (responseBody.Contains("{\"code\":"))
                        {
                            Common.LoggerHelper.LogDebug("ZXYHPAY-responseBody", "原始报文报文： Data=" + responseBody);
                            throw new Exception(responseBody);
                        }
                        // 8. 解密响应
                        return DecryptResponse<T>(responseBody, responseEncryptSessionKey, responseSignature);
                    }
                }
            }
            catch (Exception ex)
            {
                // T is created through new() and filled in only when it is one of the four known
                // response types; any other T is returned with default fields.
                T response = new T();
                if (response is PaymentResponse paymentResponse) // 类型检查和转换
                {
                    paymentResponse.Status = "1";
                    paymentResponse.Message = "HTTP请求失败: " + ex.Message;
                }
                else if(response is QueryResponse queryResponse)
                {
                    queryResponse.Status = "1";
                    queryResponse.Message = "HTTP请求失败: " + ex.Message;
                }
                else if (response is RefundResponse refundResponse) 
                {
                    refundResponse.Status = "1";
                    refundResponse.Message = "HTTP请求失败: " + ex.Message;
                }
                else if(response is RefundQueryResponse refundQueryResponse)
                {
                    refundQueryResponse.Status = "1";
                    refundQueryResponse.Message = "HTTP请求失败: " + ex.Message;
                }
                return response;
            }
        }

        /// <summary>
        /// Wraps the SM4 key with SM2, hex-encodes the result, removes a leading 04 byte if
        /// present, and returns the remaining bytes as Base64.
        /// </summary>
        private string EncryptSessionKey(byte[] sm4Key)
        {
            string cipherHex = Hex.ToHexString(GmUtil.Sm2Encrypt(sm4Key, _citicPublicKey));
            // The check works on hex text, so it tests whether the first ciphertext byte is 0x04;
            // the Substring(2) removes exactly that one byte.
            if (cipherHex.StartsWith("04"))
            {
                cipherHex = cipherHex.Substring(2);
            }
            return Convert.ToBase64String(Hex.Decode(cipherHex));//加密sm4Key并转16进制字符串后再进行Base64编码
        }

        private string GenerateSignature(byte[] data)
        {
            // The same ID bytes are passed to VerifySm3WithSm2 in DecryptResponse; signing and
            // verification must use matching IDs.
            byte[] id = Encoding.UTF8.GetBytes("1234567812345678");
            return Convert.ToBase64String(GmUtil.SignSm3WithSm2(data, id, _keyPair.Private));
        }

        private Dictionary<string, string> BuildHeaders(string signature, string encryptedSessionKey,
            string serialNo,string tranCode)
        {
            // Local time as year-month-day-hour.minute.second with six fractional digits, for
            // example the form yyyy-MM-dd-HH.mm.ss.ffffff.
            string formattedTime = DateTime.Now.ToString("yyyy-MM-dd-HH.mm.ss.ffffff");
            // The serialNo header is a non-negative int from a new Random instance on every call.
            string random = new Random().Next().ToString();
            return new Dictionary<string, string>
            {
                { "merchantNo", _merchantNo },
                { "tranCode", tranCode },
                { "serialNo", random },
                { "tranTmpt", formattedTime },
                { "version", "1.0" },
                { "citicCertNo", _citicCertNo },
                { "coSignCertNo", _coSignCertNo },
                { "signature", signature },
                { "coEncryptCertNo", _coEncryptCertNo },
                { "encryptSessionKey", encryptedSessionKey }
            };
        }

        /// <summary>
        /// Reverses SendRequest: unwrap the session key, decrypt the Base64 body, verify the
        /// signature over the plaintext, check the outer code, and parse the data object. Any
        /// exception becomes a Status "1" response prefixed 响应解密失败.
        /// </summary>
        private T DecryptResponse<T>(string responseBody, string responseEncryptSessionKey, string responseSignature)where T : class, new()
        {
            try
            {
                byte[] iv = Encoding.UTF8.GetBytes("0000000000000000");

                // The Base64 header is decoded and passed through Sm2CipherAsn1ToPlainByteArray
                // before Sm2Decrypt with the merchant's private key. A missing header makes
                // Base64.Decode fail, and the catch below reports it.
                byte[] sm4Session = GmUtil.Sm2Decrypt(GmUtil.Sm2CipherAsn1ToPlainByteArray(Base64.Decode(responseEncryptSessionKey)), (ECPrivateKeyParameters)_keyPair.Private);
                string plaindata = Encoding.UTF8.GetString(GmUtil.Sm4DecryptCBC(sm4Session, Base64.Decode(Encoding.UTF8.GetBytes(responseBody)), iv, "SM4/CBC/PKCS7Padding"));

                Common.LoggerHelper.LogDebug("ZXYHPAY", "原始报文报文： Data=" + plaindata);
                // Verification runs on the re-encoded plaintext with the peer's public key; a
                // mismatch throws and ends as a decryption-failure response.
                if (!GmUtil.VerifySm3WithSm2(Encoding.UTF8.GetBytes(plaindata), Encoding.UTF8.GetBytes("1234567812345678"), Base64.Decode(responseSignature), _citicPublicKey))
                {
                    throw new Exception("响应验签失败");
                }

                // 解析响应数据
                if (ExtractJsonValue(plaindata, "code") != "AAAAAAA")
                {
                    // Any outer code other than "AAAAAAA" is treated as failure. Message takes the
                    // first "message" value found in the plaintext, or 通信失败 when there is none.
                    T response = new T();
                    if(response is PaymentResponse paymentResponse) // 类型检查和转换
                    {
                        paymentResponse.Status = "1";
                        paymentResponse.Message = ExtractJsonValue(plaindata, "message") ?? "通信失败";

                    }
                    else if (response is QueryResponse queryResponse)
                    {
                        queryResponse.Status = "1";
                        queryResponse.Message = ExtractJsonValue(plaindata, "message") ?? "通信失败";
                    }
                    else if (response is RefundResponse refundResponse)
                    {
                        refundResponse.Status = "1";
                        refundResponse.Message = ExtractJsonValue(plaindata, "message") ?? "通信失败";
                    }
                    else if (response is RefundQueryResponse refundQueryResponse)
                    {
                        refundQueryResponse.Status = "1";
                        refundQueryResponse.Message = ExtractJsonValue(plaindata, "message") ?? "通信失败";
                    }

                    return response;
                    
                }

                // Only the object under "data" is parsed. If it is absent, ExtractJsonObject
                // returns null, Regex.Match throws on the null input, and the catch above reports
                // the failure.
                return ParseResponseData<T>(ExtractJsonObject(plaindata, "data"));
            }
            catch (Exception ex)
            {
                T response = new T();
                if (response is PaymentResponse paymentResponse) // 类型检查和转换
                {
                    paymentResponse.Status = "1";
                    paymentResponse.Message = "响应解密失败: " + ex.Message;
                }
                else if (response is QueryResponse queryResponse)
                {
                    queryResponse.Status = "1";
                    queryResponse.Message = "响应解密失败: " + ex.Message;
                }
                else if (response is RefundResponse refundResponse)
                {
                    refundResponse.Status = "1";
                    refundResponse.Message = "响应解密失败: " + ex.Message;
                }
                else if (response is RefundQueryResponse refundQueryResponse)
                {
                    refundQueryResponse.Status = "1";
                    refundQueryResponse.Message = "响应解密失败: " + ex.Message;
                }
                return response;
            }
        }

        /// <summary>
        /// Fills the matching response type field by field using the regex extractor. Numeric
        /// fields go through ParseInt, so missing or invalid numbers become 0.
        /// </summary>
        private T ParseResponseData<T>(string dataJson) where T : class, new()
        {
            T response = new T();
            if (response is PaymentResponse paymentResponse)
            {
                // A missing status defaults to "0". Failure paths elsewhere in this class set "1".
                paymentResponse.Status = ExtractJsonValue(dataJson, "status") ?? "0";
                paymentResponse.Message = ExtractJsonValue(dataJson, "message");
                paymentResponse.ResultCode = ExtractJsonValue(dataJson, "resultCode");
                paymentResponse.NeedQuery = ExtractJsonValue(dataJson, "needQuery");
                paymentResponse.MchId = ExtractJsonValue(dataJson, "mchId");
                paymentResponse.OutTradeNo = ExtractJsonValue(dataJson, "outTradeNo");
                paymentResponse.TransactionId = ExtractJsonValue(dataJson, "transactionId");
                paymentResponse.OutTransactionId = ExtractJsonValue(dataJson, "outTransactionId");
                paymentResponse.TradeType = ExtractJsonValue(dataJson, "tradeType");
                paymentResponse.TimeEnd = ExtractJsonValue(dataJson, "timeEnd");
                paymentResponse.ErrCode = ExtractJsonValue(dataJson, "errCode");
                paymentResponse.ErrMsg = ExtractJsonValue(dataJson, "errMsg");
                // ParseInt turns an absent payResult, or a non-numeric one, into 0.
                paymentResponse.PayResult = ParseInt(ExtractJsonValue(dataJson, "payResult"));
                paymentResponse.TotalFee = ParseInt(ExtractJsonValue(dataJson, "totalFee"));
                // 处理业务错误
                if (!string.IsNullOrEmpty(paymentResponse.ErrCode) && paymentResponse.ErrCode != "SUCCESS")
                {
                    // For payments, a non-SUCCESS errCode changes only Message; Status keeps the
                    // value taken from the data.
                    paymentResponse.Message = paymentResponse.ErrMsg ?? "业务处理失败";
                }
            }
            else if (response is QueryResponse queryResponse)
            {
                queryResponse.Status = ExtractJsonValue(dataJson, "status") ?? "0";
                queryResponse.Message = ExtractJsonValue(dataJson, "message");
                queryResponse.ResultCode = ExtractJsonValue(dataJson, "resultCode");
                queryResponse.MchId = ExtractJsonValue(dataJson, "mchId");
                queryResponse.TradeState = ExtractJsonValue(dataJson, "tradeState");
                queryResponse.TradeStateDesc = ExtractJsonValue(dataJson, "tradeStateDesc");
                queryResponse.TradeType = ExtractJsonValue(dataJson, "tradeType");
                queryResponse.OutTradeNo = ExtractJsonValue(dataJson, "outTradeNo");
                queryResponse.TransactionId = ExtractJsonValue(dataJson, "transactionId");
                queryResponse.OutTransactionId = ExtractJsonValue(dataJson, "outTransactionId");
                queryResponse.TotalFee = ParseInt(ExtractJsonValue(dataJson, "totalFee"));
                queryResponse.TimeEnd = ExtractJsonValue(dataJson, "timeEnd");
                queryResponse.ErrCode = ExtractJsonValue(dataJson, "errCode");
                queryResponse.ErrMsg = ExtractJsonValue(dataJson, "errMsg");
                // 处理业务错误
                if (!string.IsNullOrEmpty(queryResponse.ErrCode) && queryResponse.ErrCode != "SUCCESS")
                {
                    // As with payments, the query status is left alone; only Message takes errMsg,
                    // or the fallback text when errMsg is absent.
                    queryResponse.Message = queryResponse.ErrMsg ?? "业务处理失败";
                }
            }
            else if (response is RefundResponse refundResponse)
            {
                refundResponse.Status = ExtractJsonValue(dataJson, "status") ?? "0";
                refundResponse.Message = ExtractJsonValue(dataJson, "message");
                refundResponse.ResultCode = ExtractJsonValue(dataJson, "resultCode");
                refundResponse.MchId = ExtractJsonValue(dataJson, "mchId");
                refundResponse.OutTradeNo = ExtractJsonValue(dataJson, "outTradeNo");
                refundResponse.TransactionId = ExtractJsonValue(dataJson, "transactionId");
                refundResponse.OutTransactionId = ExtractJsonValue(dataJson, "outTransactionId");
                refundResponse.OutRefundNo = ExtractJsonValue(dataJson, "outRefundNo");
                refundResponse.RefundId = ExtractJsonValue(dataJson, "refundId");
                refundResponse.RefundChannel = ExtractJsonValue(dataJson, "refundChannel");
                refundResponse.RefundFee = ParseInt(ExtractJsonValue(dataJson, "refundFee"));
                refundResponse.TradeType = ExtractJsonValue(dataJson, "tradeType");
                refundResponse.ErrCode = ExtractJsonValue(dataJson, "errCode");
                refundResponse.ErrMsg = ExtractJsonValue(dataJson, "errMsg");
                if (!string.IsNullOrEmpty(refundResponse.ErrCode) && refundResponse.ErrCode != "SUCCESS")
                {
                    // Unlike the other three types, a refund with a non-SUCCESS errCode also has
                    // its Status forced to "1".
                    refundResponse.Status = "1";
                    refundResponse.Message = refundResponse.ErrMsg ?? "业务处理失败";
                }
            }
            else if(response is RefundQueryResponse refundQueryResponse)
            {
                // Newtonsoft reads the whole data object here only to get Refunds, which arrives
                // as a string that itself holds escaped JSON.
                var parsedData = JsonConvert.DeserializeObject<RefundQueryResponse>(dataJson);
                refundQueryResponse.Status = ExtractJsonValue(dataJson, "status") ?? "0";
                refundQueryResponse.Message = ExtractJsonValue(dataJson, "message");
                refundQueryResponse.ResultCode = ExtractJsonValue(dataJson, "resultCode");
                refundQueryResponse.MchId = ExtractJsonValue(dataJson, "mchId");
                refundQueryResponse.OutTradeNo = ExtractJsonValue(dataJson, "outTradeNo");
                refundQueryResponse.TransactionId = ExtractJsonValue(dataJson, "transactionId");
                refundQueryResponse.OutTransactionId = ExtractJsonValue(dataJson, "outTransactionId");
                refundQueryResponse.RefundCount = ParseInt(ExtractJsonValue(dataJson, "refundCount"));
                refundQueryResponse.TradeType = ExtractJsonValue(dataJson, "tradeType");
                refundQueryResponse.Refunds = parsedData.Refunds;
                refundQueryResponse.ErrCode = ExtractJsonValue(dataJson, "errCode");
                refundQueryResponse.ErrMsg = ExtractJsonValue(dataJson, "errMsg");
                if (!string.IsNullOrEmpty(parsedData.Refunds))
                {
                    string refundArray = System.Text.RegularExpressions.Regex.Unescape(parsedData.Refunds); // 先去除一层转义
                    // After one layer of escaping is removed, the string is parsed as a JSON array
                    // of Refunds entries. Refunds keeps the raw string and Refund holds the parsed
                    // list.
                    refundQueryResponse.Refund = JsonConvert.DeserializeObject<List<Refunds>>(refundArray);
                }
                if (!string.IsNullOrEmpty(refundQueryResponse.ErrCode) && refundQueryResponse.ErrCode != "SUCCESS")
                {
                    refundQueryResponse.Message = refundQueryResponse.ErrMsg ?? "业务处理失败";
                }
            }
            return response;
        }

        private AsymmetricKeyParameter ProcessCiticPublicKey(string publicCert)
        {
            // The certificate's public point is converted to hex so its coordinates can be cut out
            // as text.
            ECPublicKeyParameters publicKeyParameters = (ECPublicKeyParameters)GmUtil.GetPublickeyFromX509String(publicCert);
            string cpk = Hex.ToHexString(publicKeyParameters.Q.GetEncoded());

            // An uncompressed point is 65 bytes, which is 130 hex characters: 04, then 64 hex
            // characters of X and 64 of Y. Dropping the first two characters leaves 128.
            if (cpk.Length == 130)
            {
                cpk = cpk.Substring(2, 128);
            }

            string sXH = cpk.Substring(0, 64);
            string sYH = cpk.Substring(64);

            // The first 64 hex characters are parsed as X and the last 64 as Y, in base 16, to
            // rebuild the key.
            return GmUtil.GetPublickeyFromXY(new BigInteger(sXH, 16), new BigInteger(sYH, 16));
        }

        /// <summary>
        /// Returns the first match anywhere in the text, whatever its nesting, or null if the key
        /// is absent.
        /// </summary>
        private string ExtractJsonValue(string json, string key)
        {
            // 简化的JSON值提取（生产环境建议使用JSON库）
            string pattern = "\"" + key + "\":\"([^\"]*)\"|\"" + key + "\":([^,}]*)";
            // The first alternative captures a quoted string without its quotes. The second
            // captures a bare value up to the next comma or closing brace.
            var match = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (match.Success)
            {
                // For {"totalFee":100} with key totalFee, group 2 gives "100"; for {"status":"0"},
                // group 1 gives "0".
                return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            }
            return null;
        }

        /// <summary>
        /// Returns the text of the first {...} object that follows "key":, balancing nested braces,
        /// or null when the key or a following brace is missing.
        /// </summary>
        private string ExtractJsonObject(string json, string key)
        {
            // 简化的JSON对象提取
            int startIndex = json.IndexOf("\"" + key + "\":");
            if (startIndex == -1) return null;

            // The search starts from the key's position, so it takes the first brace after the key
            // even if another value comes in between.
            startIndex = json.IndexOf('{', startIndex);
            if (startIndex == -1) return null;

            // The opening brace is already counted, so the scan starts just after it. For
            // {"data":{"a":{"b":1}}}, it stops after the second closing brace and returns
            // {"a":{"b":1}}.
            int braces = 1;
            int endIndex = startIndex + 1;
            while (endIndex < json.Length && braces > 0)
            {
                if (json[endIndex] == '{') braces++;
                else if (json[endIndex] == '}') braces--;
                endIndex++;
            }

            // If the braces never balance, endIndex reaches the string's length and everything
            // from the opening brace onward is returned.
            return json.Substring(startIndex, endIndex - startIndex);
        }

        private int ParseInt(string value)
        {
            int result;
            // Null, empty or non-numeric input all give 0; "12" gives 12.
            return string.IsNullOrEmpty(value) || !int.TryParse(value, out result) ? 0 : result;
        }
        #endregion
    }
}
