/*
 * Holds the SM2, SM3 and SM4 operations behind the encrypted, signed exchange, built on
 * BouncyCastle. The stub gateway shows the flow: CreateKey makes a fresh 16-byte SM4 session key,
 * SM4 encrypts the body, SM2 encrypts the session key in C1C3C2 layout, and SM3withSM2 signs the
 * plaintext under a user ID. The reader reverses each step and verifies the signature. All of
 * these calls share one SecureRandom, and the sm2p256v1 parameters are used only to build a key
 * from bare coordinates.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace NORVADEX.Pay.EvroLin.ZXYHPAY
{
    /// <summary>
    /// 国密 SM2/SM3/SM4 工具
    /// </summary>
    public static class GmUtil
    {
        private static readonly X9ECParameters Sm2Parameters = GMNamedCurves.GetByName("sm2p256v1");
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// 读取商户证书与 PKCS#8 PEM 私钥（未加密，password 不使用）
        /// </summary>
        public static AsymmetricCipherKeyPair LoadKeyPair(string publicCertPath, string privateKeyPath, string password)
        {
            // The certificate supplies only the public half of the pair.
            X509Certificate cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(publicCertPath));
            using (var reader = File.OpenText(privateKeyPath))
            {
                // The cast needs a PEM object that PemReader returns as a single key parameter. If
                // the reader yields a key pair or a certificate, this line throws
                // InvalidCastException.
                var privateKey = (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
                // Nothing here checks that the two files hold matching keys. A mismatch shows up
                // only later, when the other side fails to verify a signature.
                return new AsymmetricCipherKeyPair(cert.GetPublicKey(), privateKey);
            }
        }

        public static byte[] CreateKey()
        {
            // 16 bytes is the SM4 key length of 128 bits.
            return SecureRandom.GetNextBytes(Random, 16);
        }

        public static byte[] Sm4EncryptCBC(byte[] key, byte[] data, byte[] iv, string algorithm)
        {
            return Sm4(true, key, data, iv, algorithm);
        }

        public static byte[] Sm4DecryptCBC(byte[] key, byte[] data, byte[] iv, string algorithm)
        {
            return Sm4(false, key, data, iv, algorithm);
        }

        /// <summary>
        /// The algorithm string, for example "SM4/CBC/PKCS7Padding" as the gateway passes, picks
        /// the mode and padding, whatever the public method names say. CBC needs a 16-byte IV.
        /// DoFinal handles the whole buffer in one call, so with PKCS7 a 20-byte plaintext becomes
        /// 32 bytes of ciphertext. Decrypting with the wrong key or IV usually ends in a padding
        /// exception.
        /// </summary>
        private static byte[] Sm4(bool forEncryption, byte[] key, byte[] data, byte[] iv, string algorithm)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            cipher.Init(forEncryption, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("SM4", key), iv));
            return cipher.DoFinal(data);
        }

        /// <summary>
        /// SM2 加密，输出 04 || x || y || C3 || C2
        /// </summary>
        public static byte[] Sm2Encrypt(byte[] data, AsymmetricKeyParameter publicKey)
        {
            // C1 is 65 bytes (0x04 plus 32-byte x and y), C3 is a 32-byte SM3 hash, and C2 is as
            // long as the data. A 16-byte session key therefore encrypts to 65 + 32 + 16 = 113
            // bytes, and a new random point makes each result different.
            var engine = new SM2Engine(SM2Engine.Mode.C1C3C2);
            engine.Init(true, new ParametersWithRandom(publicKey, Random));
            return engine.ProcessBlock(data, 0, data.Length);
        }

        public static byte[] Sm2Decrypt(byte[] data, ECPrivateKeyParameters privateKey)
        {
            var engine = new SM2Engine(SM2Engine.Mode.C1C3C2);
            // The input must keep the leading 0x04. The stub gateway prepends it to the header
            // value before calling this. A C3 that does not match the decrypted data makes
            // ProcessBlock throw.
            engine.Init(false, privateKey);
            return engine.ProcessBlock(data, 0, data.Length);
        }

        /// <summary>
        /// DER 格式 SEQUENCE { x, y, C3, C2 } 转为 04 || x || y || C3 || C2
        /// </summary>
        public static byte[] Sm2CipherAsn1ToPlainByteArray(byte[] asn1)
        {
            // DER integers are minimal. A coordinate whose first byte is 0x80 or more gains a 0x00
            // byte (33 bytes), and one with leading zero bytes loses them (31 bytes or fewer).
            // AsUnsignedByteArray(32, …) restores exactly 32 bytes either way, and it throws if a
            // value needs more than 32.
            Asn1Sequence seq = Asn1Sequence.GetInstance(asn1);
            // C3 and C2 are copied as they are, so their lengths come straight from the DER octet
            // strings.
            return Arrays.ConcatenateAll(new byte[] { 0x04 },
                BigIntegers.AsUnsignedByteArray(32, DerInteger.GetInstance(seq[0]).Value),
                BigIntegers.AsUnsignedByteArray(32, DerInteger.GetInstance(seq[1]).Value),
                Asn1OctetString.GetInstance(seq[2]).GetOctets(),
                Asn1OctetString.GetInstance(seq[3]).GetOctets());
        }

        public static byte[] SignSm3WithSm2(byte[] data, byte[] userId, AsymmetricKeyParameter privateKey)
        {
            var signer = new SM2Signer();
            // The user ID goes into the Z value that is hashed ahead of the data, so signer and
            // verifier must use the same ID bytes. BouncyCastle returns r and s DER-encoded by
            // default.
            signer.Init(true, new ParametersWithID(new ParametersWithRandom(privateKey, Random), userId));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public static bool VerifySm3WithSm2(byte[] data, byte[] userId, byte[] signature, AsymmetricKeyParameter publicKey)
        {
            var signer = new SM2Signer();
            signer.Init(false, new ParametersWithID(publicKey, userId));
            signer.BlockUpdate(data, 0, data.Length);
            // A signature that does not match gives false rather than an exception.
            return signer.VerifySignature(signature);
        }

        /// <summary>
        /// 证书为 DER 的 Base64 字符串
        /// </summary>
        public static AsymmetricKeyParameter GetPublickeyFromX509String(string cert)
        {
            // Expects the Base64 of DER with no "-----" lines, which is what example/Program.cs
            // and the tests build. Armor text makes Convert.FromBase64String throw
            // FormatException.
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(cert)).GetPublicKey();
        }

        public static AsymmetricKeyParameter GetPublickeyFromXY(BigInteger x, BigInteger y)
        {
            // Builds a public key on sm2p256v1 from the affine coordinates x and y.
            return new ECPublicKeyParameters(Sm2Parameters.Curve.CreatePoint(x, y),
                new ECDomainParameters(Sm2Parameters));
        }
    }
}
