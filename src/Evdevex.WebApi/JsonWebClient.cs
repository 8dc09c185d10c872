/*
 * A WebClient subclass for a JSON service. It downloads raw bytes, sends GETs with query strings,
 * posts JSON bodies, and posts multipart forms with optional file parts, parsing each text
 * response as UTF-8 JSON into the requested type. Each public request method holds a per-instance
 * lock for its whole run, sets the Content-Type header, and builds the request through the
 * overridden GetWebRequest. In its finally block it closes the response, aborts the request and
 * releases the lock. Every exception is caught, and the method returns null instead.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ServiceStack;
using System.Linq;
using System.Web;

namespace Evdevex.WenApi
{
    public sealed class JsonWebClient : WebClient
    {
        /// <summary>
        /// Held for the whole request so that Headers and IsUploadFile are not changed by another
        /// call partway through.
        /// </summary>
        private readonly object synLock = new object();

        public CookieContainer CookieContainer { get; set; }
        public int Timeout { get; set; }
        public int FileTimeOut { get; set; }
        public bool IsUploadFile { get; private set; }

        /// <summary>
        /// Reports the fraction of upload bytes sent, from 0 to 1, after each 4096-byte chunk. It
        /// is started with BeginInvoke, so handlers run on another thread and calls may arrive out
        /// of order.
        /// </summary>
        public event Action<double> UploadProgress;

        public bool AllowAutoRedirect { get; set; }

        public int MaximumAutomaticRedirections { get; set; }

        public string Method { get; set; }

        public string ContentType { get; set; }

        public string UserAgent { get; set; }

        /// <summary>
        /// Defaults to a 10000 ms request timeout and a 600000 ms (ten minute) file timeout.
        /// </summary>
        public JsonWebClient() : this("application/octet-stream", 10000, 600000)
        {
        }

        public JsonWebClient(string contentType, int timeOut, int fileTimeout)
        {
            CookieContainer = new CookieContainer();
            this.Encoding = Encoding.UTF8;
            this.Headers.Add("Content-Type", contentType);
            this.Timeout = timeOut;
            this.FileTimeOut = fileTimeout;

            AllowAutoRedirect = false;
            MaximumAutomaticRedirections = 50;
        }

        /// <summary>
        /// Returns the raw body of a GET response, or null on any failure. The return inside the
        /// using still runs the finally, which closes the response and releases the lock.
        /// </summary>
        public byte[] GetBytes(string relativeUrl, object request = null)
        {
            Monitor.Enter(synLock);
            HttpWebRequest httpRequest = null;
            WebResponse httpResponse = null;
            try
            {
                // Set before GetWebRequest, because Headers are copied into the request when it is
                // built.
                this.Headers["Content-Type"] = "application/octet-stream";
                if (request != null)
                {
                    var par = QueryStringSerializer.SerializeToString(request);
                    if (!string.IsNullOrEmpty(par))
                    {
                        relativeUrl = relativeUrl + "?" + par;
                    }
                }
                httpRequest = (HttpWebRequest)GetWebRequest(new Uri(Path.Combine(BaseAddress, relativeUrl)));
                // Set after GetWebRequest, so it overrides any Method property value for this
                // call.
                httpRequest.Method = "GET";
                httpResponse = httpRequest.GetResponse();
                using (var responseStream = httpResponse.GetResponseStream())
                {
                    return responseStream.ReadFully();
                }
            }
            catch
            {

            }
            finally
            {
                // Runs on every path, including the early return above and a failure before the
                // response exists.
                if (httpResponse != null) httpResponse.Close();
                if (httpRequest != null) httpRequest.Abort();
                Monitor.Exit(synLock);
            }
            return null;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="relativeUrl">相对Url</param>
        /// <param name="request">请求对象</param>
        /// <returns>对象</returns>
        public T Get<T>(string relativeUrl, object request = null) where T : class
        {
            Monitor.Enter(synLock);
            T result = null;
            HttpWebRequest httpRequest = null;
            WebResponse httpResponse = null;
            try
            {
                this.Headers["Content-Type"] = "application/json";
                if (request != null)
                {
                    var par = QueryStringSerializer.SerializeToString(request);
                    if (!string.IsNullOrEmpty(par))
                    {
                        relativeUrl = relativeUrl + "?" + par;
                    }
                }
                httpRequest = (HttpWebRequest)this.GetWebRequest(new Uri(Path.Combine(this.BaseAddress, relativeUrl)));
                httpRequest.Method = "GET";
                httpResponse = httpRequest.GetResponse();
                using (var resStream = httpResponse.GetResponseStream())
                {
                    // The body is decoded as UTF-8 and parsed as JSON into T. A failure at any
                    // step leaves result null.
                    result = resStream.ReadFully().FromUtf8Bytes().FromJson<T>();
                }
            }
            catch
            {

            }
            finally
            {
                if (httpResponse != null) httpResponse.Close();
                if (httpRequest != null) httpRequest.Abort();
                Monitor.Exit(synLock);
            }
            return result;
        }

        /// <summary>
        /// Sends the request object serialized as JSON in the body of a POST, and returns the
        /// parsed response or null.
        /// </summary>
        public T PostJson<T>(string relativeUrl, object request) where T : class
        {
            Monitor.Enter(synLock);
            T result = null;
            HttpWebRequest httpRequest = null;
            WebResponse httpResponse = null;
            try
            {
                this.Headers["Content-Type"] = "application/json";
                httpRequest = (HttpWebRequest)this.GetWebRequest(new Uri(Path.Combine(this.BaseAddress, relativeUrl)));
                httpRequest.Method = "POST";
                byte[] buffer = null;
                buffer = Encoding.UTF8.GetBytes(request.ToJson());
                // ContentLength comes from the encoded byte count and is set before the stream is
                // opened. The bytes written must match it exactly.
                httpRequest.ContentLength = buffer.Length;
                using (var resStream = httpRequest.GetRequestStream())
                {
                    resStream.Write(buffer, 0, buffer.Length);
                }
                httpResponse = httpRequest.GetResponse();
                using (var resStream = httpResponse.GetResponseStream())
                {
                    result = resStream.ReadFully().FromUtf8Bytes().FromJson<T>();
                }
            }
            catch
            {

            }
            finally
            {
                if (httpResponse != null) httpResponse.Close();
                if (httpRequest != null) httpRequest.Abort();
                Monitor.Exit(synLock);
            }
            return result;
        }

        /// <summary>
        /// Post 
        /// </summary>
        /// <param name="relativeUrl">相对Url</param>
        /// <param name="request">请求对象</param>
        /// <param name="uploadFiles">上传文件</param>
        /// <returns>对象</returns>
        public T Post<T>(string relativeUrl, object request, params WebUploadFile[] uploadFiles) where T : class
        {
            Monitor.Enter(synLock);

            T result = null;
            HttpWebRequest httpRequest = null;
            WebResponse httpResponse = null;
            try
            {
                // Must be set before GetWebRequest so that the file timeout applies when files are
                // present. The finally clears it.
                IsUploadFile = uploadFiles != null && uploadFiles.Length > 0;

                string boundary = "---------------------------" + System.DateTime.Now.Ticks.ToString("x");
                byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                byte[] crlfBytes = Encoding.UTF8.GetBytes("\r\n");

                this.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;

                // The request object is turned into a query string and split back into pairs,
                // giving one multipart field per key.
                NameValueCollection nameValue = HttpUtility.ParseQueryString(QueryStringSerializer.SerializeToString(request));

                httpRequest = (HttpWebRequest)GetWebRequest(new Uri(Path.Combine(this.BaseAddress, relativeUrl)));
                httpRequest.Method = "POST";

                using (var stream = httpRequest.GetRequestStream())
                {
                    foreach (string key in nameValue.AllKeys)
                    {
                        byte[] buffer = GetBytes(key, nameValue[key], boundary);
                        stream.Write(buffer, 0, buffer.Length);
                    }

                    if (uploadFiles != null && uploadFiles.Length > 0)
                    {
                        // The progress total is the sum of the lengths of all non-null files. For
                        // example, files of 4096 and 8192 bytes give 12288, and the first chunk
                        // reports 4096/12288 ≈ 0.33. If the total is 0 the read loops never run,
                        // so no division happens.
                        double totalSize = uploadFiles.Sum(p => p?.Stream.Length ?? 0);
                        double readSize = 0;
                        byte[] buffer = new byte[4096];

                        foreach (WebUploadFile file in uploadFiles)
                        {
                            if (file != null)
                            {
                                // Each file, and with it its stream, is disposed once its part is
                                // written, so a WebUploadFile cannot be sent twice. Files not
                                // reached before an exception stay open.
                                using (file)
                                {
                                    byte[] fileHeader = GetBytes(file.FieldName, file.FileName, "application/octet-stream", boundary);
                                    stream.Write(fileHeader, 0, fileHeader.Length);
                                    int c = 0;

                                    // Rewinds the stream, so it must support seeking, and its
                                    // current position is ignored.
                                    file.Stream.Seek(0, SeekOrigin.Begin);
                                    int currentSize = 0;
                                    while ((c = file.Stream.Read(buffer, 0, 4096)) > 0)
                                    {
                                        stream.Write(buffer, 0, c);
                                        currentSize += c;
                                        // readSize runs across all files, so the fraction reaches
                                        // 1 only after the last file.
                                        readSize += c;
                                        if (UploadProgress != null)
                                            UploadProgress.BeginInvoke(readSize / totalSize, null, null);
                                    }
                                    stream.Write(crlfBytes, 0, crlfBytes.Length);
                                    file.Dispose();
                                }
                            }
                        }
                    }

                    stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }


                httpResponse = httpRequest.GetResponse();

                using (var resStream = httpResponse.GetResponseStream())
                {
                    result = resStream.ReadFully().FromUtf8Bytes().FromJson<T>();
                }
            }
            catch
            {

            }
            finally
            {
                if (httpResponse != null) httpResponse.Close();
                if (httpRequest != null) httpRequest.Abort();
                IsUploadFile = false;
                Monitor.Exit(synLock);
            }
            return result;
        }

        /// <summary>
        /// Sends a body that holds only the closing boundary, which is a multipart request with no
        /// parts.
        /// </summary>
        public T Post<T>(string relativeUrl) where T : class
        {
            Monitor.Enter(synLock);

            T result = null;
            HttpWebRequest httpRequest = null;
            WebResponse webRes = null;
            try
            {
                string boundary = "---------------------------" + System.DateTime.Now.Ticks.ToString("x");
                byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                byte[] crlfBytes = Encoding.UTF8.GetBytes("\r\n");

                this.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
                httpRequest = (HttpWebRequest)GetWebRequest(new Uri(Path.Combine(this.BaseAddress, relativeUrl)));
                httpRequest.Method = "POST";

                using (var stream = httpRequest.GetRequestStream())
                {
                    stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }

                webRes = httpRequest.GetResponse();

                using (var resStream = webRes.GetResponseStream())
                {
                    result = resStream.ReadFully().FromUtf8Bytes().FromJson<T>();
                }
            }
            catch
            {

            }
            finally
            {
                if (webRes != null) webRes.Close();
                if (httpRequest != null) httpRequest.Abort();
                Monitor.Exit(synLock);
            }

            return result;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="relativeUrl">相对Url</param>
        /// <param name="fileName">文件名</param>
        /// <param name="fileToUpload">文件流</param>
        /// <returns>对象</returns>
        public T PostFile<T>(string relativeUrl, string fileName, Stream fileToUpload) where T : class
        {
            // The stream passed in is disposed in the finally whether the upload succeeds or
            // fails, so the caller must not use it afterwards.
            Monitor.Enter(synLock);
            T result = null;
            HttpWebRequest httpRequest = null;
            WebResponse httpRes = null;
            try
            {
                IsUploadFile = true;

                string boundary = "---------------------------" + System.DateTime.Now.Ticks.ToString("x");
                byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                byte[] crlfBytes = Encoding.UTF8.GetBytes("\r\n");

                this.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;

                httpRequest = (HttpWebRequest)GetWebRequest(new Uri(Path.Combine(this.BaseAddress, relativeUrl)));
                httpRequest.Method = "POST";

                using (var stream = httpRequest.GetRequestStream())
                {
                    byte[] buffer = new byte[4096];

                    // The file always goes under the form field name key.
                    byte[] fileHeader = GetBytes("key", fileName, "application/octet-stream", boundary);
                    stream.Write(fileHeader, 0, fileHeader.Length);
                    int c = 0;

                    // Progress is measured against this one file. For example, a 10000-byte file
                    // reports 0.4096, then 0.8192, then 1.0.
                    double totalSize = fileToUpload.Length;
                    int currentSize = 0;
                    fileToUpload.Seek(0, SeekOrigin.Begin);
                    while ((c = fileToUpload.Read(buffer, 0, 4096)) > 0)
                    {
                        stream.Write(buffer, 0, c);
                        currentSize += c;
                        if (UploadProgress != null) UploadProgress.BeginInvoke(currentSize / totalSize, null, null);
                    }
                    stream.Write(crlfBytes, 0, crlfBytes.Length);
                    stream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                }

                httpRes = httpRequest.GetResponse();

                using (var resStream = httpRes.GetResponseStream())
                {
                    result = resStream.ReadFully().FromUtf8Bytes().FromJson<T>();
                }
            }
            catch
            {

            }
            finally
            {
                if (fileToUpload != null) fileToUpload.Dispose();
                if (httpRes != null) httpRes.Close();
                if (httpRequest != null) httpRequest.Abort();
                IsUploadFile = false;
                Monitor.Exit(synLock);
            }
            return result;
        }


        /// <summary>
        /// 字段数据封包
        /// </summary>
        /// <returns>封包</returns>
        private byte[] GetBytes(string fieldName, string fieldValue, string boundary)
        {
            // Form-field part: a boundary line, a Content-Disposition header naming the field, a
            // blank line, then the value and CRLF.
            string content = "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"" + fieldName + "\"\r\n\r\n"
                + fieldValue + "\r\n";

            return Encoding.UTF8.GetBytes(content);
        }

        /// <summary>
        /// 文件数据封包
        /// </summary>
        /// <returns>封包</returns>
        private byte[] GetBytes(string fieldName, string fileName, string contentType, string boundary)
        {
            // Builds only the part header. The caller writes the file bytes and the closing CRLF
            // after it.
            string content = "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"" + fieldName + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n";

            return Encoding.UTF8.GetBytes(content);
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);

            request.Accept = "*/*";

            // Filled only when the base request has no container, so the shared CookieContainer
            // carries cookies across calls.
            if (request.CookieContainer == null) request.CookieContainer = CookieContainer;
            if (!Method.IsNullOrEmpty()) request.Method = Method;
            if (!UserAgent.IsNullOrEmpty()) request.UserAgent = UserAgent;
            if (!ContentType.IsNullOrEmpty()) request.ContentType = ContentType;
            if (Credentials != null) request.Credentials = Credentials;
            if (Proxy != null) request.Proxy = Proxy;

            // Upload requests use FileTimeOut for both the connect and the read/write timeout. All
            // other requests use Timeout.
            if (IsUploadFile)
            {
                request.Timeout = FileTimeOut;
                request.ReadWriteTimeout = FileTimeOut;
            }
            else
            {
                request.Timeout = Timeout;
                request.ReadWriteTimeout = Timeout;
            }

            // While AllowAutoRedirect is false, the request keeps HttpWebRequest's own redirect
            // settings.
            if (AllowAutoRedirect)
            {
                request.AllowAutoRedirect = AllowAutoRedirect;
                request.MaximumAutomaticRedirections = MaximumAutomaticRedirections;
            }

            return request;
        }
    }
}
