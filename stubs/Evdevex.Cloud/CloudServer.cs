// Stand-in for the maker's cloud service, which cannot be had here. It answers the endpoints that
// Evdevex.WebApi calls, on 127.0.0.1 only: usage records (BrandApiClient.PostInsert) and file
// uploads (ShareAPI), whose stored files it then serves.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evdevex.Cloud
{
    public class CloudServer : IDisposable
    {
        private static readonly string[] RequiredRecordFields = { "softId", "softName", "softNum", "beginTime", "reportType" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string filesDir;

        /// <summary>
        /// 收到的使用记录
        /// </summary>
        public List<JsonObject> Records { get; } = new List<JsonObject>();

        public string BaseUrl { get; }

        public CloudServer(int port, string dataDir)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            filesDir = Path.Combine(dataDir, "files");
            Directory.CreateDirectory(filesDir);
            listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.Trim('/');
                if (request.HttpMethod == "POST" && path == "cloudApi/apiPropagate/info/record/insert")
                {
                    WriteJson(response, InsertRecord(ReadBody(request)));
                }
                else if (request.HttpMethod == "POST" && path == "backstage/campus/induction/fileUpload")
                {
                    WriteJson(response, Upload(request));
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("files/"))
                {
                    ServeFile(response, Path.Combine(filesDir, Path.GetFileName(path)));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                WriteJson(response, Result(0, "500", ex.Message));
            }
            finally
            {
                response.Close();
            }
        }

        private JsonObject InsertRecord(byte[] body)
        {
            var record = JsonNode.Parse(body) as JsonObject;
            var missing = RequiredRecordFields.Where(x => record?[x] == null || record[x].ToString() == "").ToList();
            if (record == null || missing.Count > 0)
            {
                return Result(0, "400", "missing " + string.Join(",", missing));
            }
            lock (Records)
            {
                Records.Add(record);
            }
            return Result(1, null, null);
        }

        private JsonObject Upload(HttpListenerRequest request)
        {
            var type = request.QueryString["type"];
            var file = Multipart.ReadFile(request.ContentType, ReadBody(request));
            if (string.IsNullOrEmpty(type) || file == null)
            {
                return Result(0, "400", null);
            }
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.Value.FileName);
            File.WriteAllBytes(Path.Combine(filesDir, name), file.Value.Content);
            return Result(1, null, BaseUrl + "files/" + name);
        }

        private static void ServeFile(HttpListenerResponse response, string path)
        {
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(path);
            response.ContentType = "application/octet-stream";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static JsonObject Result(int state, string code, string data)
        {
            return new JsonObject { ["State"] = state, ["Code"] = code, ["Data"] = data };
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using var memory = new MemoryStream();
            request.InputStream.CopyTo(memory);
            return memory.ToArray();
        }

        private static void WriteJson(HttpListenerResponse response, JsonNode json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
