/*
 * Turns a command name and its content string into a ValueSet for the other end of an app-service
 * connection, and back again. EncryptCommand serializes the pair as JSON and encrypts it with a
 * fresh AES key and IV. It stores the RSA-wrapped key, the IV and the ciphertext as Base64 strings
 * under Key, IV and Data. DecryptCommand undoes each step with the matching private key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Windows.Foundation.Collections;

namespace MIRIVO.Bg.CommonLib
{
    /// <summary>
    /// Encrypts a command and its content with a new AES key per message; the key travels
    /// wrapped with the receiver's RSA public key (OAEP). Keys are .NET's RSA XML strings.
    /// </summary>
    public static class CryptographyHelper
    {
        private const string _keyName = "Key";
        private const string _ivName = "IV";
        private const string _dataName = "Data";

        public static ValueSet EncryptCommand(string command, string content, string publicKey)
        {
            // The pair serializes as {"Key": command, "Value": content}, and DecryptCommand reads
            // it back in that same shape.
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new KeyValuePair<string, string>(command, content)));
            using (var rsa = new RSACryptoServiceProvider())
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor())
            {
                rsa.FromXmlString(publicKey);
                return new ValueSet
                {
                    { _keyName, Convert.ToBase64String(rsa.Encrypt(aes.Key, true)) },
                    { _ivName, Convert.ToBase64String(aes.IV) },
                    { _dataName, Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length)) }
                };
            }
        }

        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            using (var aes = Aes.Create())
            {
                rsa.FromXmlString(privateKey);
                // A private key that does not match the public one used to encrypt makes this
                // decrypt throw. Nothing here catches it.
                aes.Key = rsa.Decrypt(Convert.FromBase64String((string)message[_keyName]), true);
                // Only the AES key is wrapped; the IV travels in clear Base64.
                aes.IV = Convert.FromBase64String((string)message[_ivName]);
                var data = Convert.FromBase64String((string)message[_dataName]);
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, 0, data.Length);
                    return JsonConvert.DeserializeObject<KeyValuePair<string, string>>(Encoding.UTF8.GetString(plain));
                }
            }
        }
    }
}
