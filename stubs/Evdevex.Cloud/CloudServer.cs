// Stand-in for the maker's cloud service, which cannot be had here. It answers the endpoints that
// Evdevex.WebApi calls, on 127.0.0.1 only: usage records (BrandApiClient.PostInsert) and file
// uploads (ShareAPI), whose stored files it then serves. It also stands in for Baidu's general text
// recognition (token and general_basic), recognising for real with Debian's tesseract-ocr, and answers
// the Booth's version check and PPT helper download from the files in its update/ and ppthelper/ folders.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evdevex.Cloud
{
    /// <summary>
    /// Start listens on a background task and hands each request to Handle on its own task, which
    /// routes by HTTP method and path and closes the response in a finally block, turning uncaught
    /// exceptions into status 500 with a State/Code/Data body. Records is added to under a lock,
    /// and issued OCR tokens are added and looked up under a lock, since requests run concurrently.
    /// Uploads are saved under GUID names and served back from files/; every file route uses only
    /// the last path segment. Dispose closes the listener, which makes the accept loop return.
    /// </summary>
    public class CloudServer : IDisposable
    {
        private static readonly string[] RequiredRecordFields = { "softId", "softName", "softNum", "beginTime", "reportType" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string filesDir;
        private readonly string updateDir;
        private readonly string pptHelperDir;
        private readonly HashSet<string> ocrTokens = new HashSet<string>();

        /// <summary>
        /// 收到的使用记录
        /// </summary>
        public List<JsonObject> Records { get; } = new List<JsonObject>();

        public string BaseUrl { get; }

        /// <summary>
        /// 文字识别接受的 API Key 与 Secret Key
        /// </summary>
        public string OcrApiKey { get; set; }
        public string OcrSecretKey { get; set; }

        public CloudServer(int port, string dataDir)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            filesDir = Path.Combine(dataDir, "files");
            updateDir = Path.Combine(dataDir, "update");
            pptHelperDir = Path.Combine(dataDir, "ppthelper");
            Directory.CreateDirectory(filesDir);
            Directory.CreateDirectory(updateDir);
            Directory.CreateDirectory(pptHelperDir);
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
                else if (path == "oauth/2.0/token")
                {
                    // No grant_type is read here, whereas Baidu's token endpoint requires
                    // grant_type=client_credentials.
                    WriteJson(response, OcrToken(request.QueryString["client_id"], request.QueryString["client_secret"]));
                }
                else if (request.HttpMethod == "POST" && path == "rest/2.0/ocr/v1/general_basic")
                {
                    WriteJson(response, Recognize(request.QueryString["access_token"], ReadBody(request)));
                }
                else if (request.HttpMethod == "GET" && path == "version/check")
                {
                    WriteJson(response, CheckVersion(request.QueryString["version"]));
                }
                else if (request.HttpMethod == "GET" && path == "ppthelper/info")
                {
                    WriteJson(response, PptHelperInfo());
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("files/"))
                {
                    ServeFile(response, Path.Combine(filesDir, Path.GetFileName(path)));
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("update/"))
                {
                    ServeFile(response, Path.Combine(updateDir, Path.GetFileName(path)));
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("ppthelper/"))
                {
                    ServeFile(response, Path.Combine(pptHelperDir, Path.GetFileName(path)));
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

        /// <summary>
        /// 更新包命名为 版本号.zip（如 1.2.0.zip），说明可放在同名 .txt 中；比请求的版本（如 101003）新则给出下载地址
        /// </summary>
        private JsonObject CheckVersion(string current)
        {
            int.TryParse(current, out int currentCode);
            var newest = Directory.GetFiles(updateDir, "*.zip")
                .Select(x => (File: x, Version: Version.TryParse(Path.GetFileNameWithoutExtension(x), out var v) ? v : null))
                .Where(x => x.Version != null && VersionCode(x.Version) > currentCode)
                .OrderByDescending(x => x.Version)
                .FirstOrDefault();
            if (newest.File == null)
            {
                return new JsonObject { ["data"] = new JsonObject() };
            }
            var notes = Path.ChangeExtension(newest.File, ".txt");
            return new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["downloadUrl"] = BaseUrl + "update/" + Path.GetFileName(newest.File),
                    ["versionName"] = newest.Version.ToString(),
                    ["description"] = File.Exists(notes) ? File.ReadAllText(notes) : ""
                }
            };
        }

        private static int VersionCode(Version version)
        {
            return version.Major * 100000 + version.Minor * 1000 + Math.Max(version.Build, 0);
        }

        private JsonObject PptHelperInfo()
        {
            var file = Directory.GetFiles(pptHelperDir).FirstOrDefault();
            if (file == null)
            {
                return new JsonObject { ["data"] = new JsonObject() };
            }
            return new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["downloadUrl"] = BaseUrl + "ppthelper/" + Path.GetFileName(file),
                    ["fileName"] = Path.GetFileName(file)
                }
            };
        }

        private JsonObject OcrToken(string apiKey, string secretKey)
        {
            if (string.IsNullOrEmpty(OcrApiKey) || apiKey != OcrApiKey)
            {
                return new JsonObject { ["error"] = "invalid_client", ["error_description"] = "unknown client id" };
            }
            if (secretKey != OcrSecretKey)
            {
                return new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Client authentication failed" };
            }
            var token = Guid.NewGuid().ToString("N");
            lock (ocrTokens)
            {
                ocrTokens.Add(token);
            }
            // Issued tokens stay valid until this server stops; the 30-day expires_in is only
            // reported, not enforced as Baidu does.
            return new JsonObject { ["access_token"] = token, ["expires_in"] = 2592000 };
        }

        private JsonObject Recognize(string token, byte[] body)
        {
            lock (ocrTokens)
            {
                if (token == null || !ocrTokens.Contains(token))
                {
                    return new JsonObject { ["error_code"] = 110, ["error_msg"] = "Access token invalid or no longer valid" };
                }
            }
            var image = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))["image"];
            if (string.IsNullOrEmpty(image))
            {
                return new JsonObject { ["error_code"] = 216101, ["error_msg"] = "param image not exist" };
            }
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Convert.FromBase64String(image));
                var tesseract = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("tesseract", $"\"{file}\" stdout -l chi_sim+eng")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                var text = tesseract.StandardOutput.ReadToEnd();
                tesseract.WaitForExit();
                if (tesseract.ExitCode != 0)
                {
                    return new JsonObject { ["error_code"] = 216201, ["error_msg"] = "image format error" };
                }
                var words = new JsonArray();
                foreach (var line in text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    words.Add(new JsonObject { ["words"] = line });
                }
                return new JsonObject { ["words_result"] = words, ["words_result_num"] = words.Count };
            }
            finally
            {
                File.Delete(file);
            }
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
