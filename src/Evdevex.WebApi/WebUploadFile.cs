/*
 * Pairs a stream with the file name and form field name used for one multipart file part.
 * Disposing it disposes the stream, which JsonWebClient.Post does after sending.
 */
using System;
using System.IO;
using ServiceStack;
using System.Web;

namespace Evdevex.WenApi
{
    public class WebUploadFile : IDisposable
    {
        public string FileName { get; set; }

        public Stream Stream { get; set; }

        public string FieldName { get; set; }

        /// <summary>
        /// fieldName defaults to "file".
        /// </summary>
        public WebUploadFile(string fileName, Stream stream, string fieldName = "file")
        {
            this.FileName = fileName;
            this.FieldName = fieldName;
            this.Stream = stream;
        }

        public void Dispose()
        {
            if (this.Stream != null) this.Stream.Dispose();
        }
    }
}
