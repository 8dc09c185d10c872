// Part of the cloud stand-in: reads the first file part of a multipart/form-data body.
using System.Text;

namespace Evdevex.Cloud
{
    public static class Multipart
    {
        public static (string FileName, byte[] Content)? ReadFile(string contentType, byte[] body)
        {
            var index = contentType?.IndexOf("boundary=") ?? -1;
            if (index < 0)
            {
                return null;
            }
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(index + 9).Trim('"'));
            var start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd < 0)
                {
                    return null;
                }
                var header = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var next = IndexOf(body, boundary, headerEnd);
                if (next < 0)
                {
                    return null;
                }
                var nameIndex = header.IndexOf("filename=\"");
                if (nameIndex >= 0)
                {
                    var fileName = header.Substring(nameIndex + 10, header.IndexOf('"', nameIndex + 10) - nameIndex - 10);
                    var contentStart = headerEnd + 4;
                    return (fileName, body[contentStart..(next - 2)]);
                }
                start = next;
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
