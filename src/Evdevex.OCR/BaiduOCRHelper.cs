using System.Configuration;
using System.Net.Http;
using System.Text.Json;

namespace Evdevex.OCR
{
    /// <summary>
    /// 百度通用文字识别：先用 API Key、Secret Key 换 access_token，再提交 base64 图片
    /// </summary>
    public static class BaiduOCRHelper
    {
        /// <summary>
        /// One shared client reused across calls. Each request times out after 30 seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 返回识别出的文字（按行）；出错时把原因交给 onError 并返回 null
        /// </summary>
        public static string Discern(byte[] jpegBytes, Action<string> onError)
        {
            try
            {
                // Paths are appended to the base URL directly, so the URL must end with '/'.
                var url = ConfigurationManager.AppSettings["baidu_ocr_url"];
                // Missing keys become empty strings. A new token is requested on every call.
                var tokenUrl = $"{url}oauth/2.0/token?grant_type=client_credentials&client_id={Uri.EscapeDataString(ConfigurationManager.AppSettings["baidu_ocr_api_key"] ?? "")}&client_secret={Uri.EscapeDataString(ConfigurationManager.AppSettings["baidu_ocr_secret_key"] ?? "")}";
                using var token = JsonDocument.Parse(client.PostAsync(tokenUrl, null).Result.Content.ReadAsStringAsync().Result);
                if (!token.RootElement.TryGetProperty("access_token", out var accessToken))
                {
                    // Reports error_description when present, otherwise the whole response JSON.
                    onError?.Invoke(token.RootElement.TryGetProperty("error_description", out var description) ? description.GetString() : token.RootElement.ToString());
                    return null;
                }

                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["image"] = Convert.ToBase64String(jpegBytes) });
                using var result = JsonDocument.Parse(client.PostAsync($"{url}rest/2.0/ocr/v1/general_basic?access_token={accessToken.GetString()}", form).Result.Content.ReadAsStringAsync().Result);
                if (result.RootElement.TryGetProperty("error_msg", out var message))
                {
                    onError?.Invoke(message.GetString());
                    return null;
                }
                // One line per words entry. A missing words_result throws and is reported through
                // onError.
                return string.Join(Environment.NewLine, result.RootElement.GetProperty("words_result").EnumerateArray().Select(x => x.GetProperty("words").GetString()));
            }
            catch (Exception ex)
            {
                // Network, timeout and JSON errors all end up here. The innermost message is
                // reported and null is returned.
                onError?.Invoke(ex.GetBaseException().Message);
                return null;
            }
        }
    }
}
