/*
 * Keeps a password as AES ciphertext together with the key and IV that decrypt it, each stored as
 * hyphen-separated hex text. Encrypt makes a fresh random key and IV on every call, encrypts the
 * string and hex-encodes all three results. Decrypt parses the three hex strings back to bytes and
 * reverses the transform, and PlainValue runs Decrypt on every read. Configured and Empty let
 * callers such as DriveMountSetting tell a complete value from an unset one.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Elysium.CalriRa
{
    public class AesPassword : IPassword
    {
        public string EncryptedPassword { get; set; }

        public string Key { get; set; }

        public string IV { get; set; }
        public AesPassword() { }

        /// <summary>
        /// True only when all three strings are non-empty; a partly filled instance is neither
        /// Configured nor Empty.
        /// </summary>
        public bool Configured
        {
            get { return !string.IsNullOrEmpty(this.EncryptedPassword) && !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(IV); }
        }

        public bool Empty
        {
            get { return string.IsNullOrEmpty(this.EncryptedPassword) && string.IsNullOrEmpty(Key) && string.IsNullOrEmpty(IV); }
        }

        public string PlainValue { get { return Decrypt(); } }

        /// <summary>
        /// Needs all three properties set, since a null one makes HexStringToByte throw on Split.
        /// The key and IV lengths must be ones Aes accepts, such as the 32 and 16 bytes Encrypt
        /// produces.
        /// </summary>
        public string Decrypt()
        {
            string result = "";

            byte[] password = HexStringToByte(EncryptedPassword);
            byte[] iKey = HexStringToByte(Key);
            byte[] iV = HexStringToByte(IV);

            Aes aes = Aes.Create();
            aes.Key = iKey;
            aes.IV = iV;

            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using (MemoryStream stream = new MemoryStream(password))
            {
                using (CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader reader = new StreamReader(cryptoStream))
                    {
                        // Reading to the end pulls every block through the decryptor, which strips
                        // the padding before StreamReader decodes the text.
                        result = reader.ReadToEnd(); 
                    }
                }
            }

            return result;
        }



        public static bool IsNullOrEmpty(AesPassword p)
        {
            if (p == null)
            {
                return true;
            }
            return p.Empty;
        }

        /// <summary>
        /// 文字列を暗号化する
        /// 
        /// 値が空文字列なら全メンバが空のインスタンスを返す
        /// </summary>
        public static AesPassword Encrypt(string plainPassword)
        {
            if (string.IsNullOrEmpty(plainPassword))
            {
                return new AesPassword();
            }

            // Aes.Create generates a new random key and IV, so encrypting the same text twice
            // gives different ciphertext.
            using (Aes aes = Aes.Create())
            {

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                byte[] encryptedPassword;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(plainPassword);
                        }

                        // Read only after the writer's using block: disposing the writer disposes
                        // the CryptoStream, which writes the final padded block, and
                        // MemoryStream.ToArray still works once the stream is closed.
                        encryptedPassword = stream.ToArray();
                    }
                }

                return new AesPassword()
                {
                    EncryptedPassword = ByteToStringWithHyphen(encryptedPassword),
                    Key = ByteToStringWithHyphen(aes.Key),
                    IV = ByteToStringWithHyphen(aes.IV)
                };
            }
        }

        private static string ByteToStringWithHyphen(byte[] data)
        {
            return System.BitConverter.ToString(data);
        }

        /// <summary>
        /// Reverses ByteToStringWithHyphen: "0A-FF" splits into "0A" and "FF", which are parsed in
        /// base 16 to the bytes 0x0A and 0xFF.
        /// </summary>
        private static byte[] HexStringToByte(string hexString)
        {
            string[] stringValues = hexString.Split('-');

            if (!System.BitConverter.IsLittleEndian)
            {
                // if your system is big endian, reverse the array
                Array.Reverse(stringValues);
            }

            byte[] byteValues = new byte[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++)
            {
                byteValues[i] = Convert.ToByte(stringValues[i], 16);
            }

            return byteValues;
        }
    }
}
