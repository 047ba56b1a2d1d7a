/*
 * Gatekeeps every action of controllers derived from it by checking an encrypted session cookie
 * before the action runs. The cookie holds a user id and an expiry time, and when it decrypts,
 * splits and is still in date, the id becomes _sid. Without a valid session, any request other
 * than login loses the cookie. It is then either redirected to /login or, inside the DingTalk
 * client, walked through DingTalk sign-in, where a posted auth code is exchanged for a user id and
 * a new cookie is written. Setting filterContext.Result stops the requested action from running.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Wlniao;

namespace app.Controllers
{
    public class AuthController : BaseController
    {
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            // The cookie is expected to decrypt to userid###expiry, with expiry in Unix seconds,
            // as written by the sign-in branch below.
            string session = Encryptor.AesDecrypt(GetCookies("session"), "SESSION_KEY_PLACEHOLDER", "");
            if (!string.IsNullOrEmpty(session))
            {
                var parts = session.SplitBy(new string[] { "###" });
                // Exactly two parts and an expiry still in the future are both required; an
                // expired cookie falls through as if no session existed.
                if (parts.Length == 2 && Wlniao.Convert.ToLong(parts[1]) > DateTools.GetUnix())
                {
                    _sid = parts[0];
                }
            }
            if (string.IsNullOrEmpty(_sid) && _action != "login")
            {
                Response.Cookies.Delete("session");
                // Only DingTalk browsers on actions other than index get the in-app sign-in flow;
                // everyone else, including DingTalk on index, is sent to /login.
                if (UserAgent.ToLower().Contains("dingtalk") && _action != "index")
                {
                    // The check call posts the code obtained by the DingTalk page and gets JSON
                    // back rather than a view.
                    if (method == "check")
                    {
                        string code = PostRequest("code", "");
                        if (string.IsNullOrEmpty(code))
                        {
                            filterContext.Result = Json(new { message = "未读取到用户授权信息" });
                            return;
                        }
                        string corpid = app.Business.Context.GetDingCorpId(wkey.wkey);
                        string authAppkey = app.Business.Context.GetDingAppkey(wkey.wkey);
                        string authSecret = app.Business.Context.GetDingSecret(wkey.wkey);
                        var authClient = new Wlniao.Dingtalk.ClientContact(authAppkey, authSecret);
                        var ret = authClient.GetAuthUserByCode(code);
                        if (ret.success)
                        {
                            // Expiry is now plus 15552000 seconds, which is 180 days; user id and
                            // expiry are joined with ### to match the parsing at the top.
                            filterContext.HttpContext.Response.Cookies.Append("session", Encryptor.AesEncrypt(ret.data.userid + "###" + (DateTools.GetUnix() + 15552000), "SESSION_KEY_PLACEHOLDER"));
                            filterContext.Result = Json(new { success = true });
                            return;
                        }
                        filterContext.Result = Json(new { message = ret.message });
                        return;
                    }
                    if (method == "nouser")
                    {
                        filterContext.Result = ErrorMsg("您暂未开通内部系统账号，请联系管理员开通");
                        return;
                    }
                    // Any other method renders the DingTalk page, which needs the corp id; each
                    // missing setting stops with its own error page.
                    string corpId = app.Business.Context.GetDingCorpId(wkey.wkey);
                    string appkey = app.Business.Context.GetDingAppkey(wkey.wkey);
                    string secret = app.Business.Context.GetDingSecret(wkey.wkey);
                    if (string.IsNullOrEmpty(corpId))
                    {
                        filterContext.Result = ErrorMsg("钉钉企业CorpId未配置，请配置");
                        return;
                    }
                    if (string.IsNullOrEmpty(appkey))
                    {
                        filterContext.Result = ErrorMsg("钉钉企业自建应用AppKey未配置，请配置");
                        return;
                    }
                    if (string.IsNullOrEmpty(secret))
                    {
                        filterContext.Result = ErrorMsg("钉钉企业自建应用Secret未配置，请配置");
                        return;
                    }
                    ViewBag.DingCorpId = corpId;
                    filterContext.Result = View("~/Views/auth/dingtalk.cshtml");
                }
                else
                {
                    filterContext.Result = new RedirectResult("/login");
                }
            }
        }
    }
}
