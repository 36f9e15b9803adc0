/*
 * Builds a base64 request code from a company name, hardware fingerprint and machine label, and
 * checks RSA signatures against a public key parsed from the embedded PEM. The request code is
 * AES-CBC ciphertext with its random IV prepended, so whoever decrypts it splits off the first
 * block as the IV. Signature checks hash with SHA-256, use PKCS#1 v1.5 padding, and report
 * cryptographic failures as false instead of throwing. The PEM parser walks the DER bytes with a
 * small forward-only reader that only understands the SubjectPublicKeyInfo layout of an RSA key.
 */
using System;
using System.Security.Cryptography;

namespace DraneRia.Core.Services.Licensing
{
    public static class LicenseCrypto
    {
        // Embedded AES key for the request-code obfuscation layer. This does NOT provide real
        // security; it exists only so the request code isn't plainly readable text. Real protection
        // comes from signature verification below.
        private const string LicenseAesKeyBase64 = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        private static readonly byte[] LicenseAesKey = Convert.FromBase64String(LicenseAesKeyBase64);

        // RSA PUBLIC key only. The private key used to sign licenses is never embedded here.
        private const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEArUpWd5adMTwiDRMJIOMr\n" +
            "YsjGInKu3DOz1MUH44nywD2c+8aIIKDNLS+R/mBJrHmj7uYOGbW8OcerS8wxaIps\n" +
            "LbWWsU72EGG3azfHxcJIuyxXzZI8NzNwwQGyajSF9NSIPdD9sTQEYl7VZ1CZiMz1\n" +
            "K19D8IVN+naTM9xxDBOwKCTwoOHDsMsz+hYv+FnjsXyIF1yY1FfU/o3XxBCLrqLD\n" +
            "yVvLe3gCkjt5U1qZnJYT7NpIsGzHqMT9nVQY5YmkkeKfIOyVbJbMezZZsyk6HphF\n" +
            "301cM23RFbsm5RcYD8sCxR4UYaXeQPDPnKafJgbyrIa+azQ51A/xoGPCdujvvQ6v\n" +
            "ywIDAQAB\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Parsed once during static initialization; if the embedded PEM were malformed, the type
        /// initializer would throw and every member of this class would become unusable.
        /// </summary>
        private static readonly RSAParameters PublicKeyParameters = ParseRsaPublicKeyFromPem(PublicKeyPem);

        public static MachineRequestCodeResult BuildMachineRequestCode(string companyName, string hardwareFingerprint, string machineLabel)
        {
            // Joins the fields with "|" and no escaping, so a "|" inside any field cannot be told
            // apart from a separator when the text is split again.
            var plaintext = companyName + "|" + hardwareFingerprint + "|" + machineLabel;
            var plainBytes = System.Text.Encoding.UTF8.GetBytes(plaintext);

            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = LicenseAesKey;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                // Each call gets a fresh random IV, so identical inputs yield a different request
                // code every time.
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                    // The layout is IV followed by ciphertext. For example, plaintext "A|B|C" is 5
                    // UTF-8 bytes, PKCS7 pads it to one 16-byte block, and the 16-byte IV makes 32
                    // bytes, which encode to 44 base64 characters.
                    var combined = new byte[aes.IV.Length + cipherBytes.Length];
                    Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipherBytes, 0, combined, aes.IV.Length, cipherBytes.Length);

                    return new MachineRequestCodeResult
                    {
                        Plaintext = plaintext,
                        RequestCode = Convert.ToBase64String(combined)
                    };
                }
            }
        }

        /// <summary>
        /// The payload must be exactly the bytes that were signed; any change, even to whitespace
        /// or encoding, makes the result false. Only CryptographicException is turned into false,
        /// so other exception types from import or verification still reach the caller.
        /// </summary>
        public static bool TryVerifySignature(byte[] payloadBytes, byte[] signatureBytes)
        {
            try
            {
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    rsa.ImportParameters(PublicKeyParameters);
                    return rsa.VerifyData(
                        payloadBytes,
                        signatureBytes,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same check as the overload above, but against caller-supplied key parameters
        /// instead of the embedded key.
        /// </summary>
        public static bool TryVerifySignature(byte[] payloadBytes, byte[] signatureBytes, RSAParameters publicKeyParameters)
        {
            try
            {
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    rsa.ImportParameters(publicKeyParameters);
                    return rsa.VerifyData(
                        payloadBytes,
                        signatureBytes,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Expects SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier SEQUENCE, BIT STRING
        /// wrapping SEQUENCE { modulus INTEGER, exponent INTEGER } }. The algorithm identifier's
        /// contents are never checked, and any bytes after the elements it reads are ignored.
        /// </summary>
        public static RSAParameters ParseRsaPublicKeyFromPem(string pem)
        {
            var der = DecodePemBody(pem);
            var outer = new DerReader(der);
            var sequence = new DerReader(outer.ReadTlv(DerReader.TagSequence));

            // Skip the AlgorithmIdentifier (SEQUENCE { OID rsaEncryption, NULL }); we only support RSA.
            sequence.ReadTlv(DerReader.TagSequence);

            var bitString = sequence.ReadTlv(DerReader.TagBitString);
            // The first byte of a DER BIT STRING holds the count of unused trailing bits; a key
            // must use whole bytes, so it has to be 0 and is dropped before parsing the inner
            // sequence.
            if (bitString.Length == 0 || bitString[0] != 0)
            {
                throw new InvalidOperationException("Unexpected BIT STRING encoding in SubjectPublicKeyInfo (expected 0 unused bits) — this doesn't look like a standard RSA public key PEM.");
            }

            var rsaPublicKeyDer = new byte[bitString.Length - 1];
            Buffer.BlockCopy(bitString, 1, rsaPublicKeyDer, 0, rsaPublicKeyDer.Length);

            var rsaSequence = new DerReader(rsaPublicKeyDer);
            var inner = new DerReader(rsaSequence.ReadTlv(DerReader.TagSequence));
            var modulus = inner.ReadTlv(DerReader.TagInteger);
            var exponent = inner.ReadTlv(DerReader.TagInteger);

            return new RSAParameters
            {
                Modulus = StripLeadingSignByte(modulus),
                Exponent = StripLeadingSignByte(exponent)
            };
        }

        /// <summary>
        /// DER INTEGERs are signed, so a value whose top bit is set gets a 0x00 prefix.
        /// RSAParameters wants unsigned big-endian bytes, so a 257-byte modulus starting 00 C3
        /// becomes 256 bytes. Only one leading zero is removed, and a lone 0x00 is kept.
        /// </summary>
        private static byte[] StripLeadingSignByte(byte[] value)
        {
            if (value.Length > 1 && value[0] == 0)
            {
                var trimmed = new byte[value.Length - 1];
                Buffer.BlockCopy(value, 1, trimmed, 0, trimmed.Length);
                return trimmed;
            }

            return value;
        }

        private static byte[] DecodePemBody(string pem)
        {
            var sb = new System.Text.StringBuilder();
            // Normalising CRLF and trimming each line lets PEM text with either line-ending style
            // decode; blank lines and the BEGIN/END armour lines are skipped, and invalid base64
            // raises FormatException.
            foreach (var line in pem.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("-----", StringComparison.Ordinal))
                {
                    continue;
                }
                sb.Append(trimmed);
            }

            return Convert.FromBase64String(sb.ToString());
        }

        /// <summary>
        /// Reads one element at a time from a forward-only position. Each value is copied out, so a
        /// nested structure is parsed by wrapping that copy in a new reader. Only single-byte tags
        /// are handled.
        /// </summary>
        private sealed class DerReader
        {
            public const byte TagSequence = 0x30;
            public const byte TagBitString = 0x03;
            public const byte TagInteger = 0x02;

            private readonly byte[] _data;
            private int _position;

            public DerReader(byte[] data)
            {
                _data = data;
            }

            public byte[] ReadTlv(byte expectedTag)
            {
                if (_position >= _data.Length)
                {
                    throw new InvalidOperationException("Unexpected end of DER data while reading a TLV tag.");
                }

                var tag = _data[_position];
                // A tag mismatch throws instead of skipping, so callers must read elements in
                // exactly the order they appear.
                if (tag != expectedTag)
                {
                    throw new InvalidOperationException(string.Format(
                        "Expected DER tag 0x{0:X2} but found 0x{1:X2} at byte offset {2}.",
                        expectedTag,
                        tag,
                        _position));
                }
                _position++;

                var length = ReadLength();
                // Rejects a declared length that would run past the buffer before anything is
                // copied.
                if (_position + length > _data.Length)
                {
                    throw new InvalidOperationException("DER element length extends past the end of the available data.");
                }

                var value = new byte[length];
                Buffer.BlockCopy(_data, _position, value, 0, length);
                _position += length;
                return value;
            }

            private int ReadLength()
            {
                if (_position >= _data.Length)
                {
                    throw new InvalidOperationException("Unexpected end of DER data while reading a TLV length.");
                }

                var first = _data[_position++];
                // Short form: a length byte below 0x80 is the length itself, e.g. 0x2A is 42.
                if ((first & 0x80) == 0)
                {
                    return first;
                }

                // Long form: the low seven bits count the length bytes that follow. A count of 0
                // is the indefinite form, which DER forbids, and more than 4 would not fit an int.
                var lengthLength = first & 0x7F;
                if (lengthLength > 4 || lengthLength == 0)
                {
                    throw new InvalidOperationException(string.Format(
                        "Unsupported DER length encoding (length-of-length = {0}).",
                        lengthLength));
                }

                if (_position + lengthLength > _data.Length)
                {
                    throw new InvalidOperationException("Unexpected end of DER data while reading a long-form TLV length.");
                }

                var length = 0;
                // Accumulates the length big-endian. For example, 0x82 0x01 0x0A reads two bytes,
                // (0x01 << 8) | 0x0A = 266.
                for (var i = 0; i < lengthLength; i++)
                {
                    length = (length << 8) | _data[_position++];
                }
                return length;
            }
        }
    }
}
