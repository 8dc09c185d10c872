using System.IO;
using Evdevex.OCR;
using Xunit;

namespace Evdevex.Tests
{
    public class OcrTests
    {
        public OcrTests()
        {
            _ = Cloud.Server;
        }

        [Fact]
        public void Discern_PrintedLine_WordsComeBack()
        {
            string error = null;

            var text = BaiduOCRHelper.Discern(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "ocr-line.jpg")), x => error = x);

            Assert.Null(error);
            Assert.Contains("Document camera booth", text);
        }

        [Fact]
        public void Discern_WrongKeys_ErrorGoesToCallback()
        {
            string error = null;
            Cloud.SetAppSetting("baidu_ocr_secret_key", "wrong-secret");
            try
            {
                Assert.Null(BaiduOCRHelper.Discern(new byte[] { 1, 2, 3 }, x => error = x));
                Assert.Equal("Client authentication failed", error);
            }
            finally
            {
                Cloud.SetAppSetting("baidu_ocr_secret_key", Cloud.Server.OcrSecretKey);
            }
        }
    }
}
