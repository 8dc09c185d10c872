/*
 * Uploads whiteboard shares and courseware files to the service named by the calssbrand_url app
 * setting. Each upload is sent as a multipart POST through JsonWebClient, which returns the parsed
 * result or null on failure.
 */
using System.IO;
using System.Net;
using System.Configuration;

namespace Evdevex.WenApi
{
    public class ShareAPI
    {
        private JsonWebClient _jsonClient;

        public ShareAPI()
        {
            string url = ConfigurationManager.AppSettings["calssbrand_url"];
            _jsonClient = new JsonWebClient
            {
                Credentials = CredentialCache.DefaultCredentials,
                BaseAddress = url
            };
        }

        /// <summary>
        /// The stream is sent under the field name key and is disposed by PostFile when the call
        /// ends.
        /// </summary>
        public APIResult<string> UploadWhiteboardShare(string fileName, Stream stream)
        {
            return _jsonClient.PostFile<APIResult<string>>("backstage/campus/induction/fileUpload?type=win_whiteboard", fileName, stream);
        }

        public APIResult<string> UploadCourseware(string type, WebUploadFile[] wareFiles)
        {
            // type is appended to the URL as given. The empty object adds no form fields, and
            // every file is disposed after it is sent.
            return _jsonClient.Post<APIResult<string>>("backstage/campus/induction/fileUpload?type="+type,
                new { }, wareFiles);
        }
    }
}
