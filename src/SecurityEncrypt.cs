/*
 * Provides static helpers for Base64 text encoding, a DES round trip, MD5 hex digests, and RSA
 * signing and verification against key files. Encode runs UTF-8 text through DES with the shared
 * provider's key and IV. It then appends that key and IV as decimal lists behind the "[====]" and
 * "____" markers and Base64-wraps the whole string, so Decrypt can rebuild the key and IV from its
 * input alone. SignData creates a key pair when the private key file is absent, converts the
 * stored key into an RSACryptoServiceProvider and keeps it in CacheInfo under a key built from the
 * public key path; VerifyData loads and caches a public key the same way. The outer Base64 layer
 * of every helper goes through attrEncode, so encoding and decoding must run with the same
 * setting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 加密操作
/// </summary>
namespace pub
{
    /// <summary>
    ///加密解密操作类 base64的算法，可逆的，网页上可以用自带的base64解码获得明文
    /// </summary>
    public class SecurityEncrypt
    {
        #region Base64加密解密
        /// <summary>
        /// Stays null until a caller assigns an encoding; attrEncode substitutes UTF-8 meanwhile,
        /// and assigning null restores that default.
        /// </summary>
        private static Encoding _encoding = null;
        public static Encoding attrEncode
        {
            get { return _encoding ?? Encoding.UTF8; }
            set { SecurityEncrypt._encoding = value; }
        }

        public static string StringEncode(String str)
        {
            return StringEncode(str, attrEncode);
        }
        /// <summary>
        /// Example: "Hello" in UTF-8 gives "SGVsbG8=". A null encoding makes GetBytes fail.
        /// </summary>
        public static string StringEncode(String str, Encoding en)
        {
            byte[] encode = en.GetBytes(str);
            return Convert.ToBase64String(encode);
        }
        public static string StringDecode(String str)
        {
            return StringDecode(str, attrEncode);
        }
        /// <summary>
        /// Invalid Base64 makes Convert.FromBase64String throw FormatException. The encoding must
        /// match the one used to encode, or non-ASCII text comes back garbled.
        /// </summary>
        public static string StringDecode(String str, Encoding en)
        {
            byte[] bytes = Convert.FromBase64String(str);
            return en.GetString(bytes);
        }
        #endregion


        #region 加密的KEY
        /// <summary>
        /// Shared by every Encode call. Its random key and IV are created once and never reassigned
        /// here, so all calls in one process use the same pair.
        /// </summary>
        private static DESCryptoServiceProvider provider = new DESCryptoServiceProvider();

        public static string attrKey
        {
            get
            {
                // The first read turns the raw key bytes into text with the current attrEncode and
                // stores the result, so later reads return that same string even after attrEncode
                // changes.
                string value = _key == null ? attrEncode.GetString(provider.Key) : SecurityEncrypt._key;
                SecurityEncrypt._key = value;
                return value;
            }
            set { SecurityEncrypt._key = value; }
        }

        private static string _key = null;

        #endregion

        #region 加密的向量
        public static string attrIv
        {
            get
            {
                // Caches the IV text the same way attrKey caches the key: converted once with
                // attrEncode, then returned unchanged.
                string value = _iv == null ? attrEncode.GetString(provider.IV) : SecurityEncrypt._iv;
                SecurityEncrypt._iv = value;
                return value;
            }
            set { SecurityEncrypt._iv = value; }
        }
        private static string _iv = null;

        /// <summary>
        /// 加密算法
        /// </summary>
        /// <param name="str">原始值</param>
        /// <returns>加密值</returns>
        public static string Encode(string str)
        {
            return Encode(str, false);
        }

        /// <summary>
        /// Produces Base64(attrEncode) of "&lt;cipher&gt;[====]&lt;key bytes&gt;____&lt;iv
        /// bytes&gt;", where the cipher is uppercase hex or, when bAny is true, Base64. DES uses
        /// 8-byte blocks with PKCS7 padding by default, so "Hello" (5 bytes) yields one block,
        /// shown as 16 hex characters.
        /// </summary>
        public static string Encode(string str, bool bAny = false)
        {
            // A null str makes GetBytes throw ArgumentNullException; Encode does not catch it,
            // unlike Decrypt.
            byte[] clearTextBytes = Encoding.UTF8.GetBytes(str);
            byte[] key = provider.Key;
            byte[] IV = provider.IV;

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, provider.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearTextBytes, 0, clearTextBytes.Length);
            // Writes the padded final block into ms; without this call the last block would be
            // missing from the output.
            cs.FlushFinalBlock();

            StringBuilder ret = new StringBuilder();
            string tmp;
            if (bAny)
            {
                ret.Append(Convert.ToBase64String(ms.ToArray()));
            }
            else
            {
                // Two uppercase hex digits per byte (10 becomes "0A"), which lets Decrypt split
                // the text every two characters.
                foreach (byte b in ms.ToArray()) ret.AppendFormat("{0:X2}", b);
            }
            tmp = "";
            // Writes key bytes as decimals, e.g. 1, 35, 200 becomes "1,35,200" once TrimEnd drops
            // the trailing comma.
            foreach (byte b in key)
            {
                tmp += b + ",";
            }
            // Neither hex, Base64 nor comma-separated decimals contain '[' or '_', so Decrypt can
            // split on these markers unambiguously.
            ret.Append("[====]").Append(tmp.TrimEnd(','));

            tmp = "";
            foreach (byte b in IV)
            {
                tmp += b + ",";
            }
            ret.Append("____").Append(tmp.TrimEnd(','));

            return StringEncode(ret.ToString());
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="str">加密字符串</param>
        /// <returns>原始值</returns>
        public static string Decrypt(string str)
        {
            return Decrypt(str, false);
        }
        /// <summary>
        /// Any failure returns null instead of throwing: bad Base64, a missing marker, non-numeric
        /// key bytes, a key or IV that is not 8 bytes, or bad padding.
        /// </summary>
        public static string Decrypt(string str, bool bAny = false)
        {
            try
            {
                str = StringDecode(str);
                // If "[====]" is absent, arr holds one element, so reading arr[1] below throws and
                // the method returns null.
                string[] arr = str.Split(new string[] { "[====]" }, StringSplitOptions.None);
                str = arr[0];

                // A separate provider takes the parsed key and IV, so text encoded by another
                // process can be decrypted and the shared provider is left untouched.
                DESCryptoServiceProvider desc = new DESCryptoServiceProvider();
                byte[] EnBytes = null;
                if (bAny)
                {
                    EnBytes = Convert.FromBase64String(str);
                }
                else
                {
                    // Example: "0A1B" becomes { 10, 27 }. With an odd length the last character is
                    // ignored.
                    EnBytes = new byte[str.Length / 2];
                    for (int i = 0; i < str.Length / 2; i++) EnBytes[i] = (byte)Convert.ToInt32(str.Substring(i * 2, 2), 16);
                }
                // Element 0 holds the key list and element 1 the IV list.
                string[] arrKeyIv = arr[1].Split(new string[] { "____" }, StringSplitOptions.None);
                string[] keys = arrKeyIv[0].Split(',');
                byte[] keysArr = new byte[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    keysArr[i] = (byte)Convert.ToInt32(keys[i]);
                }
                string[] ivs = arrKeyIv[1].Split(',');
                byte[] ivsArr = new byte[ivs.Length];
                for (int i = 0; i < ivs.Length; i++)
                {
                    ivsArr[i] = (byte)Convert.ToInt32(ivs[i]);
                }

                // DES requires exactly 8 bytes for both the key and the IV; other counts throw
                // here and end in null.
                desc.Key = keysArr;
                desc.IV = ivsArr;

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, desc.CreateDecryptor(), CryptoStreamMode.Write);

                cs.Write(EnBytes, 0, EnBytes.Length);
                cs.FlushFinalBlock();

                // Decodes with UTF-8, matching the bytes Encode took from the plain text.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// EncodeAny and DecodeAny form the Base64-cipher pair; text must be decoded with the same
        /// bAny value it was encoded with.
        /// </summary>
        public static string EncodeAny(string str)
        {
            return Encode(str, true);
        }
        public static string DecodeAny(string str)
        {
            return Decrypt(str, true);
        }
        #endregion



        #region MD5加密
        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str">需要生成md5的字符串</param>
        /// <returns>加密值</returns>
        public static string Md5Encode(string str)
        {
            return Md5Encode(str, attrEncode);
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        public static string Md5Encode(string str, Encoding en)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            // Hashes the UTF-8 bytes of str; the 16-byte digest becomes 32 lowercase hex
            // characters.
            byte[] inputByte = Encoding.UTF8.GetBytes(str);
            byte[] retval = md5.ComputeHash(inputByte);
            string s = null;
            foreach (var retByte in retval)
            {
                s += retByte.ToString("x2");
            }
            return s;
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        public static string MD5Encrypt(System.IO.Stream stream)
        {
            // Hashes from the stream's current position to its end, so bytes already read are not
            // included.
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(stream);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        #endregion

        #region 签名
        /// <summary>
        /// 签名
        /// </summary>
        public static string SignData(string data)
        {
            // Uses the default private key file in the application base directory.
            string strApp = AppDomain.CurrentDomain.BaseDirectory;
            string strPrivate = string.Format("{0}{1}", strApp, "NORVIVIAPrivateKey.pem");
            return SignData(data, strPrivate);
        }

        /// <summary>
        /// 签名
        /// </summary>
        public static string SignData(string str, string strPrivateFilePath, string halg = "SHA1")
        {
            string strPublicFilePath = AppDomain.CurrentDomain.BaseDirectory + "NORVIVIAPublicKey.pem";
            //自定义私钥的公钥放在私钥旁(私钥路径 + .pub),不覆盖默认公钥
            if (strPrivateFilePath != AppDomain.CurrentDomain.BaseDirectory + "NORVIVIAPrivateKey.pem") strPublicFilePath = strPrivateFilePath + ".pub";
            // Generates a pair only when the private key file is missing; CreateKey then replaces
            // any existing public key file at the paired path.
            if (!File.Exists(strPrivateFilePath)) CreateKey(strPrivateFilePath, strPublicFilePath);
            // The cache key comes from the public path plus "Private": a custom key "k.pem" is
            // cached as "k.pem.pubPrivate". Once an entry is cached, the file is not read again.
            string strCacheKey = string.Format("{0}Private", strPublicFilePath);
            RSACryptoServiceProvider rsa = CacheInfo.getCache(strCacheKey);
            if (rsa == null)
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(strPrivateFilePath, Encoding.UTF8))
                {
                    // The file must hold only Base64 of a DER PKCS#8 PrivateKeyInfo, as CreateKey
                    // writes it; lines such as "-----BEGIN" make FromBase64String throw.
                    byte[] buffer = Convert.FromBase64String(sr.ReadToEnd());
                    RsaPrivateCrtKeyParameters pri = (RsaPrivateCrtKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(buffer);
                    // Builds the XML key form that FromXmlString accepts. ToByteArrayUnsigned
                    // drops the BigInteger sign byte so each field holds only magnitude bytes.
                    string key = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>",
                        Convert.ToBase64String(pri.Modulus.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.PublicExponent.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.P.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.Q.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.DP.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.DQ.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.QInv.ToByteArrayUnsigned()),
                        Convert.ToBase64String(pri.Exponent.ToByteArrayUnsigned()));
                    rsa = new RSACryptoServiceProvider();
                    rsa.FromXmlString(key);
                }
                CacheInfo.setCache(strCacheKey, rsa);
            }
            byte[] bs = Encoding.UTF8.GetBytes(str);
            // Signs with PKCS#1 v1.5 and the named hash ("SHA1" by default). A 1024-bit key gives
            // a 128-byte signature, which is 172 Base64 characters.
            byte[] Result = rsa.SignData(bs, halg);
            return Convert.ToBase64String(Result);
        }
        #endregion

        #region 验证签名是否正确
        /// <summary>
        /// 验证签名是否正确
        /// </summary>
        public static bool VerifyData(string data, string sign)
        {
            // Reads the default public key file in the application base directory.
            string strApp = AppDomain.CurrentDomain.BaseDirectory;
            string strPublic = string.Format("{0}{1}", strApp, "NORVIVIAPublicKey.pem");
            return VerifyData(data, strPublic, sign);
        }


        /// <summary>
        /// 验证签名是否正确
        /// </summary>
        public static bool VerifyData(string str, string strPublicFilePath, string sign, string halg = "SHA1")
        {
            // The "Public" suffix keeps this entry separate from the private key that SignData
            // caches for the same path.
            string strCacheKey = string.Format("{0}Public", strPublicFilePath);
            RSACryptoServiceProvider rsa = CacheInfo.getCache(strCacheKey);
            if (rsa == null)
            {
                // Unlike SignData, a missing file is not generated here, so the reader throws.
                using (System.IO.StreamReader sr = new System.IO.StreamReader(strPublicFilePath, Encoding.UTF8))
                {
                    byte[] buffer = Convert.FromBase64String(sr.ReadToEnd());
                    // Expects Base64 of a DER SubjectPublicKeyInfo, as CreateKey writes it.
                    RsaKeyParameters pub = (RsaKeyParameters)PublicKeyFactory.CreateKey(buffer);
                    string key = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>", Convert.ToBase64String(pub.Modulus.ToByteArrayUnsigned()), Convert.ToBase64String(pub.Exponent.ToByteArrayUnsigned()));
                    rsa = new RSACryptoServiceProvider();
                    rsa.FromXmlString(key);
                }
                CacheInfo.setCache(strCacheKey, rsa);
            }

            // sign must be Base64 and halg must match the signer's hash; a mismatched signature
            // returns false rather than throwing.
            byte[] byte_sign = Convert.FromBase64String(sign);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(str), halg, byte_sign);

        }
        #endregion

        #region 生成私钥和公钥
        /// <summary>
        /// 生成私钥和公钥
        /// </summary>
        /// <param name="strPrivateFilePath"></param>
        /// <param name="strPublicFilePath"></param>
        private static void CreateKey(string strPrivateFilePath, string strPublicFilePath)
        {
            RsaKeyPairGenerator rkpg = new RsaKeyPairGenerator();
            // Public exponent 3, 1024-bit modulus, and prime certainty 25 for the probabilistic
            // primality test.
            RsaKeyGenerationParameters rkgp = new RsaKeyGenerationParameters(BigInteger.ValueOf(3), new SecureRandom(), 1024, 25);

            rkpg.Init(rkgp);

            AsymmetricCipherKeyPair Key = rkpg.GenerateKeyPair();
            AsymmetricKeyParameter publicKey = Key.Public;
            AsymmetricKeyParameter privateKey = Key.Private;

            /*
               * 因为AsymmetricKeyParameter本身并不能直接进行编码，
               * 所以必须先调用SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo进行编码得到一个SubjectPublicKeyInfo的ASN.1对象，
               * 再用DERSequenceGenerator对其进行编码输出为文件，这就得到了单独保存为文件就可以的RSA公钥。
               */
            SubjectPublicKeyInfo pubKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
            PrivateKeyInfo priKey = PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey);


            Asn1Object aso = pubKeyInfo.ToAsn1Object();
            byte[] pubInfoByte = aso.GetEncoded();


            // Encodes the private key as a DER PKCS#8 PrivateKeyInfo structure, the form
            // PrivateKeyFactory reads back in SignData.
            Asn1Object asn = priKey.ToAsn1Object();
            byte[] priKeyByte = asn.GetEncoded();

            // Each file holds one Base64 line with no header lines, which is the format SignData
            // and VerifyData parse.
            string publicKeyBase64 = Convert.ToBase64String(pubInfoByte);
            string privateStr = Convert.ToBase64String(priKeyByte);

            // AppendAllText appends, so both files are deleted first; otherwise the new Base64
            // would be joined onto the old text and fail to parse.
            if (File.Exists(strPrivateFilePath)) File.Delete(strPrivateFilePath);
            if (File.Exists(strPublicFilePath)) File.Delete(strPublicFilePath);


            File.AppendAllText(strPrivateFilePath, privateStr, System.Text.Encoding.UTF8);
            File.AppendAllText(strPublicFilePath, publicKeyBase64, System.Text.Encoding.UTF8);
        }
        #endregion
    }
}
