// 厂商云服务与百度文字识别的替身（stand-in）：Evdevex.Cloud <端口> [数据目录] [OCR API Key] [OCR Secret Key]，只监听 127.0.0.1
using Evdevex.Cloud;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var dataDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "cloud-data");
using var server = new CloudServer(port, dataDir)
{
    OcrApiKey = args.Length > 2 ? args[2] : null,
    OcrSecretKey = args.Length > 3 ? args[3] : null
};
server.Start();
Console.WriteLine($"Evdevex.Cloud listening on {server.BaseUrl}, data in {dataDir}");
await Task.Delay(Timeout.Infinite);
