/*
 * Tests upload and download through the real program: a multipart post to /upload, filtered by
 * extension, lands under a year-month and month-day folder in the test upload folder and comes
 * back from /download as an attachment named by the title. The second test checks the refusals,
 * including a download path that climbs out of the upload folder, and that uploads fail with a
 * message when UploadPath is empty.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace app.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// A null file name leaves out the file part; fields come as name, value pairs, the same as
        /// TestApp.Start's settings.
        /// </summary>
        static MultipartFormDataContent Form(string fileName, params string[] fields)
        {
            var form = new MultipartFormDataContent();
            if (fileName != null)
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("hello upload")), "file", fileName);
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new StringContent(fields[i + 1]), fields[i]);
            return form;
        }

        static async Task<JsonElement> Post(HttpClient client, MultipartFormDataContent form)
        {
            return await (await client.PostAsync("/upload", form)).Content.ReadFromJsonAsync<JsonElement>();
        }

        [Fact]
        public async Task UploadedFileDownloadsAsAttachment()
        {
            using var factory = TestApp.Start();
            var client = factory.CreateClient();
            // The filter is a comma list of allowed extensions, and the reply gives the size as
            // text: "hello upload" is 12 bytes.
            var ret = await Post(client, Form("note.txt", "filter", ".txt,.md"));
            Assert.True(ret.GetProperty("success").GetBoolean());
            Assert.Equal("SUCCESS", ret.GetProperty("state").GetString());
            Assert.Equal(".txt", ret.GetProperty("type").GetString());
            Assert.Equal("12", ret.GetProperty("size").GetString());
            string path = ret.GetProperty("path").GetString();
            // Paths look like /yyyyMM/MMdd/ followed by the stored file name, taken from today's
            // date.
            Assert.StartsWith("/" + DateTime.Now.ToString("yyyyMM") + "/" + DateTime.Now.ToString("MMdd") + "/", path);
            // The returned path is relative to the upload folder, so appending it to
            // TestApp.Upload gives the file on disk.
            Assert.True(File.Exists(TestApp.Upload + path));

            var download = await client.GetAsync("/download?path=" + Uri.EscapeDataString(path) + "&title=" + Uri.EscapeDataString("说明.txt"));
            Assert.Equal("hello upload", await download.Content.ReadAsStringAsync());
            Assert.Equal("attachment", download.Content.Headers.ContentDisposition.DispositionType);
            // The file name comes back escaped in the header, so it is unescaped before comparing
            // with the title.
            Assert.Equal("说明.txt", Uri.UnescapeDataString(download.Content.Headers.ContentDisposition.FileName));
        }

        [Fact]
        public async Task UploadAndDownloadRefusals()
        {
            using (var factory = TestApp.Start())
            {
                var client = factory.CreateClient();
                Assert.Equal("只能上传.jpg,.png格式的文件", (await Post(client, Form("note.txt", "filter", ".jpg,.png"))).GetProperty("message").GetString());
                // A name with no extension never matches the filter and is refused with the same
                // message.
                Assert.Equal("只能上传.txt格式的文件", (await Post(client, Form("noextension", "filter", ".txt"))).GetProperty("message").GetString());
                Assert.Equal("请先选择要上传的文件", (await Post(client, Form(null, "filter", ".txt"))).GetProperty("message").GetString());
                // upload/outside.txt sits one level above the test upload folder upload/tests, so
                // "/../outside.txt" would reach it; that path, a missing file and an empty path
                // must all give the same not-found message.
                File.WriteAllText("upload/outside.txt", "secret");
                foreach (var path in new[] { "/nothing/here.txt", "/../outside.txt", "" })
                    Assert.Contains("要下载的文件不存在或已删除!", await client.GetStringAsync("/download?path=" + Uri.EscapeDataString(path) + "&title=x"));
            }
            // An empty UploadPath turns local storage off, so the upload is refused with a message
            // asking for the setting.
            using (var factory = TestApp.Start("UploadPath", ""))
            {
                var ret = await Post(factory.CreateClient(), Form("note.txt"));
                Assert.False(ret.GetProperty("success").GetBoolean());
                Assert.Equal("请先设置参数“UploadPath”", ret.GetProperty("message").GetString());
            }
        }
    }
}
