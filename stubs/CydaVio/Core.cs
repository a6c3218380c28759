// Stand-in for the maker's core and cryptography libraries: configuration and credentials read
// from the site's Web.config, and public-key encryption with the key that the caller gives.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CydaVio.Core.Configuration
{
    public class GEConfiguration
    {
        public static GEConfiguration AppConfiguration { get; } = new GEConfiguration();

        /// <summary>The geConfiguration section of the site's configuration.</summary>
        public NameValueCollection Custom => (NameValueCollection)ConfigurationManager.GetSection("geConfiguration") ?? new NameValueCollection();
    }
}

namespace CydaVio.Core.Network
{
    public class GENetworkCredential : NetworkCredential
    {
        public GENetworkCredential(string userName, string password) : base(userName, password) { }

        /// <summary>Reads "user:password" under the name from the networkCredentials section.</summary>
        public static GENetworkCredential GetFromConfigCredentialsByName(string name)
        {
            var credentials = (NameValueCollection)ConfigurationManager.GetSection("networkCredentials");
            string value = credentials?[name];
            int colon = value?.IndexOf(':') ?? -1;
            if (colon < 0)
            {
                throw new ConfigurationErrorsException("No network credential named " + name);
            }
            return new GENetworkCredential(value.Substring(0, colon), value.Substring(colon + 1));
        }
    }
}

namespace CydaVio.Enterprise.Cryptography
{
    public class GEAsymmetricCryptography
    {
        private readonly string _publicKey;

        /// <param name="publicKey">An RSA public key as RSAKeyValue XML.</param>
        public GEAsymmetricCryptography(string publicKey)
        {
            _publicKey = publicKey;
        }

        /// <summary>Encrypts the UTF-8 text with RSA-OAEP and returns it as Base64.</summary>
        public string EncryptText(string text)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(_publicKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
            }
        }
    }
}
