using System.IO;
using System.Net.Http;
using System.Text;
using Evdevex.WenApi;
using Xunit;

namespace Evdevex.Tests
{
    public class WebApiTests
    {
        private readonly string baseUrl = Cloud.Server.BaseUrl;

        [Fact]
        public void PostInsert_RecordIsKept()
        {
            var result = new BrandApiClient().PostInsert(1000019041, "Windows 10", 101003, 3, "展台", "1.1.3", "AA-BB", "CC-DD", "2026-12-10 10:00:00", "2026-12-10 10:05:00", "300", "0");

            Assert.Equal(1, result.State);
            Assert.Contains(Cloud.Server.Records, x => x["softNum"].ToString() == "1.1.3" && x["wiredMac"].ToString() == "CC-DD");
        }

        [Fact]
        public void PostInsert_MissingFields_IsRefused()
        {
            var result = new BrandApiClient().PostInsert(0, null, 0, 3, null, null, null, null, null, null, null, "0");

            Assert.NotEqual(1, result.State);
            Assert.Equal("400", result.Code);
        }

        [Fact]
        public async Task UploadCourseware_StoredFileIsServed()
        {
            var bytes = Encoding.UTF8.GetBytes("courseware content");
            var result = new ShareAPI().UploadCourseware("win_booth", new[] { new WebUploadFile("page.png", new MemoryStream(bytes)) });

            Assert.Equal(1, result.State);
            Assert.StartsWith(baseUrl, result.Data);
            Assert.Equal(bytes, await new HttpClient().GetByteArrayAsync(result.Data));
        }

        [Fact]
        public async Task UploadWhiteboardShare_StoredFileIsServed()
        {
            var bytes = new byte[] { 1, 2, 3, 0, 255, 13, 10 };
            var result = new ShareAPI().UploadWhiteboardShare("board.enb", new MemoryStream(bytes));

            Assert.Equal(1, result.State);
            Assert.Equal(bytes, await new HttpClient().GetByteArrayAsync(result.Data));
        }

        [Fact]
        public void NoServerListening_ClientReturnsNull()
        {
            var client = new JsonWebClient { BaseAddress = $"http://127.0.0.1:{Cloud.FreePort()}/" };

            Assert.Null(client.PostJson<APIResult<string>>("cloudApi/apiPropagate/info/record/insert", new { softId = 3 }));
        }
    }
}
