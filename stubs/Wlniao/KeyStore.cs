// Stand-in for the Wlniao.KeyStore package, which no registry here serves: the MVC controller base with the
// request helpers that the project calls. The tenant (wkey) is the request's host name.
using System;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;

namespace Wlniao.KeyStore
{
    public class KeyStoreTenant
    {
        public string wkey;
    }

    public class KeyStoreController : Controller
    {
        protected KeyStoreTenant wkey
        {
            get { return new KeyStoreTenant { wkey = Request.Host.Host }; }
        }
        protected string method
        {
            get { return GetRequest("method"); }
        }
        protected string UserAgent
        {
            get { return Request.Headers.UserAgent.ToString(); }
        }

        /// <summary>The query value, then the form value, "" when absent.</summary>
        protected string GetRequestNoSecurity(string name)
        {
            return Request.Query.TryGetValue(name, out var value) ? value.ToString() : PostRequest(name, "");
        }
        protected string GetRequest(string name)
        {
            return GetRequestNoSecurity(name);
        }
        protected string GetRequestDecode(string name)
        {
            return Uri.UnescapeDataString(GetRequest(name));
        }
        protected string PostRequest(string name, string defaultValue)
        {
            return Request.HasFormContentType && Request.Form.TryGetValue(name, out var value) ? value.ToString() : defaultValue;
        }
        protected string GetCookies(string name)
        {
            return Request.Cookies[name] ?? "";
        }
        protected IActionResult ErrorMsg(string message)
        {
            return Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>提示</title></head><body><p>"
                + HtmlEncoder.Create(System.Text.Unicode.UnicodeRanges.All).Encode(message) + "</p></body></html>", "text/html; charset=utf-8");
        }
    }
}
