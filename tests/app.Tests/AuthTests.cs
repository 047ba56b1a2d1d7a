/*
 * Tests the DingTalk sign-in through the real program in an in-memory host, using a test page at
 * /me that returns the signed-in id, name and avatar. A first visit from the DingTalk client gets
 * a page carrying the corp id, posting method=check with a temporary code signs the user in, and
 * the same client then gets the page's JSON because the factory's client keeps cookies between
 * requests. The second test walks the refusals: a browser outside DingTalk is redirected to
 * /login, each host missing one setting gets its own message, absent or unknown codes fail, and a
 * session cookie is honoured only while unaltered and unexpired.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace app.Tests
{
    /// <summary>The README's example page.</summary>
    public class meController : app.Controllers.AuthController
    {
        /// <summary>
        /// The tenant is the request's host name, so name and avatar are looked up for the host the
        /// client was built with.
        /// </summary>
        [Route("me")]
        public IActionResult me()
        {
            return Json(new { sid = _sid, name = app.Business.User.GetName(wkey.wkey, _sid), avatar = app.Business.User.GetAvatar(wkey.wkey, _sid) });
        }
    }

    public class AuthTests
    {
        /// <summary>
        /// Redirects are not followed so tests can read the 302 and its Location; the host picks
        /// the tenant's settings, and the default agent names DingTalk, without which /me redirects
        /// to /login.
        /// </summary>
        static HttpClient Client(WebApplicationFactory<Program> factory, string host = "localhost", string agent = "Mozilla/5.0 DingTalk/7.0")
        {
            var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("http://" + host + "/") });
            client.DefaultRequestHeaders.UserAgent.ParseAdd(agent);
            return client;
        }

        /// <summary>
        /// Posts method=check to /me, adding the code field only when one is given; for example a
        /// reply of {"success":true} gives "True", since JsonElement turns a boolean into "True" or
        /// "False".
        /// </summary>
        static async Task<string> Check(HttpClient client, string code)
        {
            var form = new Dictionary<string, string> { ["method"] = "check" };
            if (code != null)
                form["code"] = code;
            var ret = await (await client.PostAsync("/me", new FormUrlEncodedContent(form))).Content.ReadFromJsonAsync<JsonElement>();
            // A reply with no success property must carry a message, which is returned instead.
            return ret.TryGetProperty("success", out var success) ? success.ToString() : ret.GetProperty("message").GetString();
        }

        [Fact]
        public async Task DingTalkUserSignsInAndTheSignedInPageRuns()
        {
            using var factory = TestApp.Start();
            var client = Client(factory);
            // The corp id appears quoted in the page, which shows the localhost tenant's settings
            // reached the page.
            Assert.Contains("'dingsamplecorpid'", await client.GetStringAsync("/me"));
            Assert.Equal("True", await Check(client, "sample-code-zhangsan"));
            // This GET carries the cookie set by the check above, so it is answered as the
            // signed-in user zhangsan.
            var me = await client.GetFromJsonAsync<JsonElement>("/me");
            Assert.Equal("zhangsan", me.GetProperty("sid").GetString());
            Assert.Equal("张三", me.GetProperty("name").GetString());
            Assert.StartsWith("/avatar", me.GetProperty("avatar").GetString());
        }

        [Fact]
        public async Task SignInBranches()
        {
            using var factory = TestApp.Start("Dingtalk:nocorp:AppKey", "k", "Dingtalk:nocorp:Secret", "s",
                "Dingtalk:nokey:CorpId", "c", "Dingtalk:nokey:Secret", "s", "Dingtalk:nosecret:CorpId", "c", "Dingtalk:nosecret:AppKey", "k");
            var outside = Client(factory, agent: "Mozilla/5.0");
            var page = await outside.GetAsync("/me");
            Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
            Assert.Equal("/login", page.Headers.Location.ToString());

            Assert.Contains("钉钉企业CorpId未配置，请配置", await Client(factory, "nocorp").GetStringAsync("/me"));
            Assert.Contains("钉钉企业自建应用AppKey未配置，请配置", await Client(factory, "nokey").GetStringAsync("/me"));
            Assert.Contains("钉钉企业自建应用Secret未配置，请配置", await Client(factory, "nosecret").GetStringAsync("/me"));
            var client = Client(factory);
            // method=nouser asks for the page shown to someone with no account.
            Assert.Contains("您暂未开通内部系统账号，请联系管理员开通", await client.GetStringAsync("/me?method=nouser"));
            // With no code field at all the check reports that no authorisation was read.
            Assert.Equal("未读取到用户授权信息", await Check(client, null));
            Assert.Equal("不存在的临时授权码", await Check(client, "no-such-code"));

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A session reads "userid###expiry in Unix seconds", sealed with this key; the valid
            // cookie being accepted shows the program opens sessions with the same key. This one
            // expires a minute from now, the next one second ago.
            string valid = Wlniao.Encryptor.AesEncrypt("wangwu###" + (now + 60), "SESSION_KEY_PLACEHOLDER");
            string expired = Wlniao.Encryptor.AesEncrypt("wangwu###" + (now - 1), "SESSION_KEY_PLACEHOLDER");
            // The last hex digit lies in the 16-byte tag at the end, so changing it, say from 0 to
            // 1, makes decryption fail and the session is ignored.
            string altered = valid.Substring(0, valid.Length - 1) + (valid.EndsWith("0") ? "1" : "0");
            // Sent from the browser agent, so a null Location means the cookie alone signed the
            // user in, while the others must send the user to /login.
            foreach (var (session, location) in new[] { (valid, null), (expired, "/login"), (altered, "/login") })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/me");
                request.Headers.Add("Cookie", "session=" + session);
                Assert.Equal(location, (await outside.SendAsync(request)).Headers.Location?.ToString());
            }
        }
    }
}
