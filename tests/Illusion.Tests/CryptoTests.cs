/*
 * Exercises the Crypto and ImageSafety classes through xUnit. The crypto tests share two keys from
 * a class fixture, seal a message from Alice to Bob, pass it through a JSON round trip, and check
 * that both parties can decrypt it while any changed signature, ciphertext, policy value or
 * version is refused with CryptographicException. Further tests cover password-protected key
 * backups, RSA key XML parsing, attachments sealed with a separate MAC, and recovery signatures
 * checked with the platform RSA provider. The image tests build minimal PNG and JPEG headers in
 * memory and check the dimension reader and its size limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Illusion;
using Xunit;

namespace Illusion.Tests
{
    /// RSA-3072 generation is slow under mono: the class makes its two keys once.
    public sealed class Keys
    {
        /// <summary>
        /// xUnit builds one Keys instance for the whole CryptoTests class, so every test uses these
        /// same two private keys.
        /// </summary>
        public readonly string Alice = Crypto.NewKey();
        public readonly string Bob = Crypto.NewKey();
    }

    /// <summary>
    /// The fixture is passed into the constructor for each test instance, so the keys are generated
    /// once but every test gets a fresh CryptoTests.
    /// </summary>
    public class CryptoTests : IClassFixture<Keys>
    {
        const string AliceId = "u-alice", BobId = "u-bob";
        /// <summary>
        /// Raises the serializer's length limit so that long JSON strings do not make Serialize or
        /// Deserialize throw.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32000000 };
        readonly Keys keys;
        public CryptoTests(Keys keys) { this.keys = keys; }

        // What Send seals: the content JSON under a {viewOnce, ttlSeconds} policy, sent as
        // {senderId, recipientId, clientId, envelope} and read back from the relay as JSON.
        Dictionary<string, object> SentMessage(string content)
        {
            var policy = new Dictionary<string, object> { { "viewOnce", true }, { "ttlSeconds", 86400 } };
            var clientId = Guid.NewGuid().ToString();
            var envelope = Crypto.Encrypt(content, AliceId, BobId, clientId, keys.Alice, Crypto.Public(keys.Bob), policy);
            var message = new Dictionary<string, object> { { "senderId", AliceId }, { "recipientId", BobId }, { "clientId", clientId }, { "envelope", envelope } };
            // The round trip gives Decrypt the shapes a parsed message has: nested objects come
            // back as Dictionary<string, object>. Later tests rely on this when they cast the
            // envelope and policy and change them in place.
            return Json.Deserialize<Dictionary<string, object>>(Json.Serialize(message));
        }

        /// <summary>
        /// Flips the lowest bit of the middle decoded byte. For 4 bytes, that is index 2. The input
        /// must decode to at least one byte, or the index is out of range.
        /// </summary>
        static string Flipped(object b64)
        {
            var bytes = Convert.FromBase64String((string)b64);
            bytes[bytes.Length / 2] ^= 1;
            return Convert.ToBase64String(bytes);
        }

        [Fact]
        public void MessageDecryptsForRecipientAndForSender()
        {
            var content = Json.Serialize(new Dictionary<string, object> { { "format", "illusion.message.v2" }, { "text", "Grüße – see you at 8" }, { "reply", null }, { "media", null } });
            var message = SentMessage(content);
            string alicePublic = Crypto.Public(keys.Alice);
            // Bob opens the message with his own private key, and the signature is checked against
            // Alice's public key.
            Assert.Equal(content, Crypto.Decrypt(message, BobId, keys.Bob, alicePublic));
            // The sender can also decrypt her own sent copy with her private key, so the envelope
            // must be readable by both parties.
            Assert.Equal(content, Crypto.Decrypt(message, AliceId, keys.Alice, alicePublic));
        }

        [Theory]
        [InlineData("signature")]
        [InlineData("ciphertext")]
        [InlineData("viewOnce")]
        [InlineData("ttlSeconds")]
        [InlineData("version")]
        public void DecryptRefusesChangedEnvelope(string field)
        {
            // A fresh envelope is sealed for each case, so one mutation never affects another
            // case.
            var message = SentMessage("{\"format\":\"illusion.message.v2\",\"text\":\"burn after reading\"}");
            var envelope = (Dictionary<string, object>)message["envelope"];
            // The policy dictionary is the one inside the envelope, so changing it changes the
            // message passed to Decrypt.
            var policy = (Dictionary<string, object>)envelope["policy"];
            switch (field)
            {
                case "signature": envelope["signature"] = Flipped(envelope["signature"]); break;
                case "ciphertext": envelope["ciphertext"] = Flipped(envelope["ciphertext"]); break;
                case "viewOnce": policy["viewOnce"] = false; break;
                case "ttlSeconds": policy["ttlSeconds"] = 0; break;
                case "version": envelope["v"] = 3; break;
            }
            var refused = Assert.Throws<CryptographicException>(() => Crypto.Decrypt(message, BobId, keys.Bob, Crypto.Public(keys.Alice)));
            // Only the version case checks the message text; the other cases only need the
            // exception type.
            if (field == "version") Assert.Equal("Unsupported encryption version.", refused.Message);
        }

        [Fact]
        public void KeyBackupRestoresWithRightPasswordOnly()
        {
            // BackupKey writes the backup plus username and server as JSON; RestoreKeyWithPassword
            // reads it back with the same serializer.
            var value = Crypto.Backup(keys.Alice, "correct horse battery staple");
            // Extra fields added next to the backup must not stop Restore.
            value["username"] = "alice"; value["server"] = "http://127.0.0.1:8080";
            var backup = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(value));
            Assert.Equal(keys.Alice, Crypto.Restore(backup, "correct horse battery staple"));
            // A password that differs by one trailing character must be refused.
            Assert.Throws<CryptographicException>(() => Crypto.Restore(backup, "correct horse battery stapler"));
        }

        [Theory]
        [InlineData("version", "Unsupported key file.")]
        [InlineData("salt", "Invalid key file.")]
        public void RestoreRefusesMalformedBackupBeforeDerivation(string field, string reason)
        {
            // The field values are zero-filled bytes of fixed lengths; each case then breaks
            // exactly one field.
            var backup = new Dictionary<string, object> { { "version", 2 }, { "salt", Convert.ToBase64String(new byte[16]) }, { "iv", Convert.ToBase64String(new byte[16]) }, { "ciphertext", Convert.ToBase64String(new byte[32]) }, { "mac", Convert.ToBase64String(new byte[32]) } };
            // Version 3 or an 8-byte salt must each be refused with its own message.
            if (field == "version") backup["version"] = 3; else backup["salt"] = Convert.ToBase64String(new byte[8]);
            Assert.Equal(reason, Assert.Throws<CryptographicException>(() => Crypto.Restore(backup, "any password at all")).Message);
        }

        [Theory]
        [InlineData("markup", "Invalid RSA key XML.")]
        [InlineData("2048", "A 3072-bit RSA key is required.")]
        public void KeyParsingRefusesMarkupAndOtherSizes(string kind, string reason)
        {
            string xml;
            // A DOCTYPE placed before an otherwise valid public key must be refused as invalid
            // XML.
            if (kind == "markup") xml = "<!DOCTYPE k>" + Crypto.Public(keys.Alice);
            else using (var small = new RSACryptoServiceProvider(2048)) xml = small.ToXmlString(false);
            Assert.Equal(reason, Assert.Throws<CryptographicException>(() => Crypto.Public(xml)).Message);
        }

        [Fact]
        public void SealedAttachmentOpensAndRefusesChangedMac()
        {
            // The text is longer than 16 bytes, so the ciphertext covers more than one block.
            var plain = Encoding.UTF8.GetBytes("%PDF-1.4 attachment body that spans more than one AES block");
            string key, iv, macKey, mac;
            var cipher = Crypto.SealMedia(plain, out key, out iv, out macKey, out mac);
            Assert.Equal(plain, Crypto.OpenMedia(cipher, key, iv, macKey, mac));
            Assert.Throws<CryptographicException>(() => Crypto.OpenMedia(cipher, key, iv, macKey, Flipped(mac)));
            // A 16-byte key is refused with a specific message before any MAC or decryption result
            // matters.
            Assert.Equal("Invalid attachment key.", Assert.Throws<CryptographicException>(() => Crypto.OpenMedia(cipher, Convert.ToBase64String(new byte[16]), iv, macKey, mac)).Message);
        }

        [Fact]
        public void RecoverySignatureVerifiesAgainstPublicKey()
        {
            long expiresAt = 1767225600000;
            var signature = Crypto.SignRecovery("ch-42", "alice", "n0nce", expiresAt, keys.Alice);
            // The signed text is rebuilt here on its own: five lines joined by \n with no trailing
            // newline. The expiry is formatted with the invariant culture so the digits do not
            // depend on locale.
            var text = "illusion:account-recovery:v1\nch-42\nalice\nn0nce\n" + expiresAt.ToString(CultureInfo.InvariantCulture);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Crypto.Public(keys.Alice));
                // RSACryptoServiceProvider.VerifyData with SHA256 checks a PKCS#1 v1.5 signature
                // over the UTF-8 bytes of the text.
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(text), "SHA256", Convert.FromBase64String(signature)));
            }
        }
    }

    public class ImageSafetyTests
    {
        static byte[] Png(uint width, uint height)
        {
            var b = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(b, 0);
            // Width and height are written big-endian at offsets 16 to 23. For example, 640 =
            // 0x280 gives the bytes 0, 0, 2, 0x80.
            b[16] = (byte)(width >> 24); b[17] = (byte)(width >> 16); b[18] = (byte)(width >> 8); b[19] = (byte)width;
            b[20] = (byte)(height >> 24); b[21] = (byte)(height >> 16); b[22] = (byte)(height >> 8); b[23] = (byte)height;
            b[24] = 8; b[25] = 6; // bit depth, colour type; compression/filter/interlace and CRC left 0
            return b;
        }

        [Fact]
        public void ReadsPngHeader()
        {
            int w, h;
            ImageSafety.Dimensions(Png(640, 480), out w, out h);
            Assert.Equal(640, w); Assert.Equal(480, h);
        }

        [Fact]
        public void ReadsJpegFrameAfterOtherSegments()
        {
            // The APP0 length of 0x0010 counts its two length bytes plus 14 payload bytes, so
            // skipping it lands on the next marker. The frame stores height before width, which is
            // why 720 is read as h.
            var jpeg = new byte[] {
                0xFF, 0xD8,                                                    // SOI
                0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, // APP0, skipped
                0xFF, 0xC2, 0x00, 0x11, 8, 0x02, 0xD0, 0x05, 0x00, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1, // SOF2 720x1280
                0xFF, 0xD9 };
            int w, h;
            ImageSafety.Dimensions(jpeg, out w, out h);
            Assert.Equal(1280, w); Assert.Equal(720, h);
        }

        [Theory]
        [InlineData(8193u, 1u)]      // one side over 8192
        [InlineData(4097u, 4097u)]   // both sides fine, over 16 megapixels
        public void RefusesOversizeImage(uint width, uint height)
        {
            int w, h;
            // xUnit's Assert.Throws<Exception> matches only the exact type, so Dimensions must
            // throw a plain Exception, not a subclass.
            Assert.Throws<Exception>(() => ImageSafety.Dimensions(Png(width, height), out w, out h));
        }
    }
}
