/*
 * Wraps a JsonWebClient pointed at the server address held in the shared Global state, and offers
 * an MD5 hex helper. Disposing the wrapper disposes the inner client.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Evdevex.WenApi
{
    public class WebApiClient : IDisposable
    {
        private JsonWebClient _jsonClient;

        public string BaseAddress { get; private set; }

        public Global Global { get; private set; }

        public WebApiClient(Global info)
        {
            Global = info;
            // The address is copied once, so later changes to Global.ServerAddress do not reach
            // this client.
            BaseAddress = Global.ServerAddress;
            _jsonClient = new JsonWebClient
            {
                Credentials = System.Net.CredentialCache.DefaultCredentials,
                BaseAddress = this.BaseAddress,

            };
        }

        public string GetMD5String(string data)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] bs = Encoding.UTF8.GetBytes(data);
            bs = md5.ComputeHash(bs);
            // Each hash byte becomes two lowercase hex digits, giving a 32-character string.
            return String.Join("", bs.Select(x => x.ToString("x2")));
        }

        public void Dispose()
        {
            if (_jsonClient != null)
                _jsonClient.Dispose();

            // Setting the field to null makes a second Dispose call do nothing.
            _jsonClient = null;
        }
    }
}
