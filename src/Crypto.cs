/*
 * Provides the cryptography for messages, keys, backups and media attachments. Each message gets a
 * fresh 64-byte secret, split into an AES-CBC key and an HMAC-SHA256 key. That secret is
 * RSA-wrapped for both sender and recipient, then signed over text that SignedText builds the same
 * way for Encrypt and Decrypt. Private keys are saved as password backups using PBKDF2 and the
 * same encrypt-then-MAC layout, or protected for the current Windows user. Every RSA operation
 * goes through Rsa, which demands a 3072-bit key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;

using Win32=Microsoft.Win32;

namespace Illusion
{
 public static class Crypto
 {
  /// <summary>
  /// Fills a buffer of the requested length from the system cryptographic generator. It supplies
  /// every key, IV and salt in this class.
  /// </summary>
  public static byte[] Random(int size){byte[] b=new byte[size];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return b;}
  public static string B64(byte[] b){return Convert.ToBase64String(b);}
  public static byte[] Un64(object b){return Convert.FromBase64String((string)b);}
  /// <summary>
  /// A null xml yields a freshly generated 3072-bit key. Otherwise the text is rejected before
  /// parsing if it exceeds 8192 characters or contains "&lt;!", "&lt;?" or "&amp;". A parsed key of
  /// any other size also throws. PersistKeyInCsp=false keeps the key out of the machine's key
  /// container. The provider is disposed only on failure, because on success the caller owns it.
  /// </summary>
  public static RSACryptoServiceProvider Rsa(string xml){var r=new RSACryptoServiceProvider(3072);r.PersistKeyInCsp=false;try{if(xml!=null){if(xml.Length>8192||xml.Contains("<!")||xml.Contains("<?")||xml.Contains("&"))throw new CryptographicException("Invalid RSA key XML.");r.FromXmlString(xml);if(r.KeySize!=3072)throw new CryptographicException("A 3072-bit RSA key is required.");}return r;}catch{r.Dispose();throw;}}
  public static string NewKey(){using(var r=Rsa(null))return r.ToXmlString(true);}
  public static string Public(string key){using(var r=Rsa(key))return r.ToXmlString(false);}
  /// <summary>
  /// Hashes the UTF-8 key text with SHA-256 and returns it as 64 lowercase hex characters. Two XML
  /// strings that differ only in whitespace therefore give different fingerprints.
  /// </summary>
  public static string Fingerprint(string key){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The signed text is the fixed domain line followed by the four fields, one per line, with
  /// expiresAt in invariant digits. The verifier must rebuild exactly these bytes.
  /// </summary>
  public static string SignRecovery(string challengeId,string username,string nonce,long expiresAt,string privateKey)
  {const string Domain="illusion:account-recovery:v1";string text=Domain+"\n"+challengeId+"\n"+username+"\n"+nonce+"\n"+expiresAt.ToString(CultureInfo.InvariantCulture);using(var r=Rsa(privateKey))return B64(r.SignData(Encoding.UTF8.GetBytes(text),"SHA256"));}
  /// <summary>
  /// Uses DPAPI scoped to the current user, so only the same Windows account can reverse it with
  /// Unprotect.
  /// </summary>
  public static string Protect(string value){return B64(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));}
  public static string Unprotect(string value){return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),null,DataProtectionScope.CurrentUser));}
  static byte[] Aes(byte[] input,byte[] key,byte[] iv,bool encrypt){using(var a=System.Security.Cryptography.Aes.Create()){a.Key=key;a.IV=iv;a.Mode=CipherMode.CBC;a.Padding=PaddingMode.PKCS7;using(var t=encrypt?a.CreateEncryptor():a.CreateDecryptor())return t.TransformFinalBlock(input,0,input.Length);}}
  static byte[] Mac(byte[] key,byte[] iv,byte[] ciphertext){using(var h=new HMACSHA256(key))return h.ComputeHash(iv.Concat(ciphertext).ToArray());}
  /// <summary>
  /// Scans every common byte without stopping at the first difference. A length mismatch already
  /// makes d nonzero, so unequal lengths always return false.
  /// </summary>
  static bool Equal(byte[] a,byte[] b){int d=a.Length^b.Length;for(int i=0;i<Math.Min(a.Length,b.Length);i++)d|=a[i]^b[i];return d==0;}
  /// <summary>
  /// Line order is part of the signature. For a version 2 envelope, the viewOnce flag is appended
  /// as "1" or "0", then the TTL. For example, true and 30 add the lines "1" and "30".
  /// </summary>
  public static string SignedText(string sender,string recipient,string clientId,Dictionary<string,object> e){var k=(Dictionary<string,object>)e["keys"];var parts=new List<string>{"illusion:v"+Convert.ToString(e["v"]),sender,recipient,clientId,(string)e["iv"],(string)e["ciphertext"],(string)e["mac"],(string)k[sender],(string)k[recipient]};if(Convert.ToInt32(e["v"])==2){var p=(Dictionary<string,object>)e["policy"];parts.Add((bool)p["viewOnce"]?"1":"0");parts.Add(Convert.ToString(p["ttlSeconds"],CultureInfo.InvariantCulture));}return string.Join("\n",parts);}
  /// <summary>
  /// Encrypting the raw secret with privateKey uses its public half, so the sender can reopen its
  /// own copy. If sender equals recipient, the second wrap overwrites the first. The signature is
  /// computed last, so it covers the version and policy set just above.
  /// </summary>
  public static Dictionary<string,object> Encrypt(string text,string sender,string recipient,string clientId,string privateKey,string peerPublic,Dictionary<string,object> policy=null)
  {var raw=Random(64);var iv=Random(16);var body=Aes(Encoding.UTF8.GetBytes(text),raw.Take(32).ToArray(),iv,true);var k=new Dictionary<string,object>();using(var s=Rsa(privateKey))k[sender]=B64(s.Encrypt(raw,true));using(var s=Rsa(peerPublic))k[recipient]=B64(s.Encrypt(raw,true));var e=new Dictionary<string,object>{{"v",1},{"iv",B64(iv)},{"ciphertext",B64(body)},{"mac",B64(Mac(raw.Skip(32).ToArray(),iv,body))},{"keys",k}};if(policy!=null){e["v"]=2;e["policy"]=policy;}using(var s=Rsa(privateKey))e["signature"]=B64(s.SignData(Encoding.UTF8.GetBytes(SignedText(sender,recipient,clientId,e)),"SHA256"));Array.Clear(raw,0,raw.Length);return e;}
  /// <summary>
  /// Only versions 1 and 2 are accepted. The signature is checked before any RSA decryption of the
  /// wrapped key.
  /// </summary>
  public static string Decrypt(Dictionary<string,object> message,string myId,string privateKey,string senderPublic)
  {var e=(Dictionary<string,object>)message["envelope"];if(Convert.ToInt32(e["v"])!=1&&Convert.ToInt32(e["v"])!=2)throw new CryptographicException("Unsupported encryption version.");using(var s=Rsa(senderPublic))if(!s.VerifyData(Encoding.UTF8.GetBytes(SignedText((string)message["senderId"],(string)message["recipientId"],(string)message["clientId"],e)),"SHA256",Un64(e["signature"])))throw new CryptographicException("Message signature failed.");
  // The unwrapped secret must be exactly 64 bytes. Its second half must reproduce the MAC before
  // AES decryption runs on the ciphertext.
  var k=(Dictionary<string,object>)e["keys"];byte[] raw;using(var s=Rsa(privateKey))raw=s.Decrypt(Un64(k[myId]),true);if(raw.Length!=64)throw new CryptographicException("Invalid key.");var iv=Un64(e["iv"]);var ct=Un64(e["ciphertext"]);if(!Equal(Mac(raw.Skip(32).ToArray(),iv,ct),Un64(e["mac"])))throw new CryptographicException("Message integrity failed.");var text=Encoding.UTF8.GetString(Aes(ct,raw.Take(32).ToArray(),iv,false));Array.Clear(raw,0,raw.Length);return text;}
  /// <summary>
  /// Unwraps this user's copy of the 64-byte message secret and returns it as an 88-character
  /// Base64 string. The local byte array is cleared afterwards.
  /// </summary>
  public static string ReportMaterial(Dictionary<string,object> message,string myId,string privateKey){var e=(Dictionary<string,object>)message["envelope"];var k=(Dictionary<string,object>)e["keys"];using(var s=Rsa(privateKey)){var raw=s.Decrypt(Un64(k[myId]),true);try{return B64(raw);}finally{Array.Clear(raw,0,raw.Length);}}}
  /// <summary>
  /// PBKDF2 with 600000 iterations yields 64 bytes: the first 32 form the AES key and the last 32
  /// form the MAC key. The result is tagged version 2 so Restore picks the matching iteration
  /// count.
  /// </summary>
  public static Dictionary<string,object> Backup(string privateKey,string password)
  {var salt=Random(16);var iv=Random(16);byte[] key;using(var rfc=new Rfc2898DeriveBytes(password,salt,600000,HashAlgorithmName.SHA256))key=rfc.GetBytes(64);var body=Aes(Encoding.UTF8.GetBytes(privateKey),key.Take(32).ToArray(),iv,true);var r=new Dictionary<string,object>{{"version",2},{"salt",B64(salt)},{"iv",B64(iv)},{"ciphertext",B64(body)},{"mac",B64(Mac(key.Skip(32).ToArray(),iv,body))}};Array.Clear(key,0,key.Length);return r;}
  /// <summary>
  /// Version 1 files use 250000 iterations. The ciphertext must be non-empty, a multiple of 16 and
  /// at most 10000 bytes, so 9999 fails and 10000 passes. The final Public call throws unless the
  /// plaintext is a valid 3072-bit key.
  /// </summary>
  public static string Restore(Dictionary<string,object> b,string password)
  {int v=Convert.ToInt32(b["version"]);if(v!=1&&v!=2)throw new CryptographicException("Unsupported key file.");var salt=Un64(b["salt"]);var iv=Un64(b["iv"]);var body=Un64(b["ciphertext"]);if(salt.Length!=16||iv.Length!=16||body.Length>10000||body.Length==0||body.Length%16!=0||Un64(b["mac"]).Length!=32)throw new CryptographicException("Invalid key file.");byte[] key;using(var rfc=new Rfc2898DeriveBytes(password,salt,v==1?250000:600000,HashAlgorithmName.SHA256))key=rfc.GetBytes(64);try{if(!Equal(Mac(key.Skip(32).ToArray(),iv,body),Un64(b["mac"])))throw new CryptographicException("Wrong backup password or damaged key file.");var r=Encoding.UTF8.GetString(Aes(body,key.Take(32).ToArray(),iv,false));Public(r);return r;}finally{Array.Clear(key,0,key.Length);}}
  // Encrypts one media object with a random AES key and HMAC-SHA256.
  public static byte[] SealMedia(byte[] plain, out string keyB64, out string ivB64,
                                 out string macKeyB64, out string macB64)
  {
    // Each attachment gets its own keys, so sharing one attachment exposes no other attachment.
    var key=Random(32); var macKey=Random(32); var iv=Random(16);
    var aes=new AesManaged{KeySize=256,BlockSize=128,Mode=CipherMode.CBC,Padding=PaddingMode.PKCS7};
    aes.Key=key; aes.IV=iv;
    var e=aes.CreateEncryptor();
    // PKCS7 always adds padding. A 100-byte input becomes a 112-byte body, and a 112-byte input
    // becomes 128.
    byte[] body=e.TransformFinalBlock(plain,0,plain.Length); e.Dispose(); aes.Dispose();
    // The IV is prefixed only inside the MAC input. The returned body excludes it, so callers must
    // pass ivB64 separately to OpenMedia.
    byte[] cipher=new byte[iv.Length+body.Length];
    Buffer.BlockCopy(iv,0,cipher,0,iv.Length); Buffer.BlockCopy(body,0,cipher,iv.Length,body.Length);
    string mac;
    using(var h=new HMACSHA256(macKey)) mac=B64(h.ComputeHash(cipher));
    keyB64=B64(key); ivB64=B64(iv); macKeyB64=B64(macKey); macB64=mac;
    return body;
  }

  // The HMAC covers IV + detached AES body.
  public static byte[] OpenMedia(byte[] cipher, string keyB64, string ivB64,
                                 string macKeyB64, string macB64)
  {
    // Base64 decoding throws FormatException on malformed text before the length check runs.
    byte[] key=Convert.FromBase64String(keyB64), iv=Convert.FromBase64String(ivB64),
           macKey=Convert.FromBase64String(macKeyB64);
    if(key.Length!=32||iv.Length!=16||macKey.Length!=32)
      throw new CryptographicException("Invalid attachment key.");
    // Rebuilds the same IV-plus-body layout that SealMedia hashed, so both sides produce identical
    // MAC input.
    byte[] authenticated=new byte[iv.Length+cipher.Length];
    Buffer.BlockCopy(iv,0,authenticated,0,iv.Length);
    Buffer.BlockCopy(cipher,0,authenticated,iv.Length,cipher.Length);
    string actual;
    using(var h=new HMACSHA256(macKey)) actual=B64(h.ComputeHash(authenticated));
    // Compares the Base64 forms ordinally. A null or differently encoded macB64 does not match, so
    // decryption never runs.
    if(!String.Equals(actual,Convert.ToString(macB64),StringComparison.Ordinal))
      throw new CryptographicException("Attachment integrity failed.");
    var aes=new AesManaged{KeySize=256,BlockSize=128,Mode=CipherMode.CBC,Padding=PaddingMode.PKCS7};
    aes.Key=key; aes.IV=iv;
    var d=aes.CreateDecryptor();
    byte[] plain=d.TransformFinalBlock(cipher,0,cipher.Length); d.Dispose(); aes.Dispose();
    return plain;
  }
 }
}
