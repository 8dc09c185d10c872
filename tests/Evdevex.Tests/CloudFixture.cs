using System.IO;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using Evdevex.Cloud;

namespace Evdevex.Tests
{
    /// <summary>
    /// 在空闲的 127.0.0.1 端口上启动云服务替身，并把程序的地址设置指向它
    /// </summary>
    public static class Cloud
    {
        public static readonly CloudServer Server = StartServer();

        private static CloudServer StartServer()
        {
            var server = new CloudServer(FreePort(), Path.Combine(Path.GetTempPath(), "evdevex-cloud-" + Guid.NewGuid().ToString("N")));
            server.OcrApiKey = "test-api-key";
            server.OcrSecretKey = "test-secret-key";
            server.Start();
            SetAppSetting("calssbrand_url", server.BaseUrl);
            SetAppSetting("api_url", server.BaseUrl);
            SetAppSetting("baidu_ocr_url", server.BaseUrl);
            SetAppSetting("baidu_ocr_api_key", server.OcrApiKey);
            SetAppSetting("baidu_ocr_secret_key", server.OcrSecretKey);
            return server;
        }

        public static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        public static void SetAppSetting(string key, string value)
        {
            lock (typeof(Cloud))
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
