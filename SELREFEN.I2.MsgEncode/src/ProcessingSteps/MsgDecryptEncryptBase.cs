using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

using SELREFEN.Util;

namespace SELREFEN.I2.MsgEncode.ProcessingSteps
{
    /// <summary>
    /// Base of the cipher steps; TempFolder is where encryption writes its output (the
    /// application's config sets it to its VolatileRoot); decryption writes beside its input, as
    /// the other decode steps do.
    /// Descriptor &lt;Decrypt keyFile="..." iv="..."/&gt;: the payload is AES (CBC, PKCS7) encrypted
    /// with the key in keyFile (its raw bytes; a relative path is under the install root) and the
    /// initialization vector iv (base64), which encryption writes into the descriptor.
    /// </summary>
    public abstract class MsgDecryptEncryptBase
    {
        public static string TempFolder { get; set; }

        public string Tag
        {
            get { return "Decrypt"; }
        }

        protected static string Transform(string payloadFile, XmlElement descriptor, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = File.ReadAllBytes(Toolbox.GetFilePath(descriptor.GetAttribute("keyFile")));
                if (encrypt)
                {
                    descriptor.SetAttribute("iv", Convert.ToBase64String(aes.IV));
                }
                else
                {
                    aes.IV = Convert.FromBase64String(descriptor.GetAttribute("iv"));
                }
                string outFile = Toolbox.GetTempFileName(encrypt ? TempFolder : Path.GetDirectoryName(payloadFile), encrypt ? "encrypt-" : "decrypt-", ".i2m");
                using (Stream input = File.OpenRead(payloadFile))
                using (Stream output = new CryptoStream(File.Create(outFile), encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    Toolbox.CopyStream(input, output);
                }
                return outFile;
            }
        }
    }
}
