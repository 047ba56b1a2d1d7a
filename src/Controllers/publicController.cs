/*
 * Handles file upload into XStorage and download from its upload folder. upload stores the first
 * posted file under a month/day folder with a random name and reports its URL and path; download
 * sends a stored file back as an attachment.
 */
using System;
using System.Linq;
using System.IO;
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
    public class publicController : BaseController
    {
        public static string ticketStr = "";
        public static DateTime ticketPast = DateTime.MinValue;

        [Route("upload")]
        public IActionResult upload()
        {
            var ret = new ApiResult<string>();
            if (Request.Form.Files != null && Request.Form.Files.Count > 0)
            {
                string filter = GetRequestNoSecurity("filter");
                var formFile = Request.Form.Files[0];
                int dot = formFile.FileName.LastIndexOf('.');
                string extension = dot < 0 ? "" : formFile.FileName.Substring(dot).ToLower();
                // filter is matched as a substring against the lowercased extension with its dot,
                // so a filter of .jpg,.png accepts photo.PNG; a file with no extension is rejected
                // whenever a filter is set.
                if ((string.IsNullOrEmpty(filter) || (extension.Length > 0 && filter.Contains(extension))))
                {
                    string month = DateTools.GetNow().ToString("yyyyMM");
                    string day = DateTools.GetNow().ToString("MMdd");
                    string fileName = Wlniao.Text.StringUtil.CreateRndStrE(8);
                    // Paths take the form yyyyMM/MMdd/ followed by eight random characters and the
                    // original extension.
                    string target = month + "/" + day + "/" + fileName + extension;
                    if (Wlniao.XServer.XStorage.Upload(target, formFile.OpenReadStream()))
                    {
                        return Json(new
                        {
                            state = "SUCCESS",
                            success = true,
                            url = Wlniao.XServer.XStorage.ConvertUrlToFullUrl(target),
                            path = target[0] == '/' ? target : ("/" + target),
                            name = formFile.FileName,
                            size = formFile.Length.ToString(),
                            type = extension
                        });
                    }
                    // When storage fails and local storage is off, the message asks for
                    // UploadPath; otherwise the failure returns with an empty message.
                    if (!Wlniao.XServer.XStorage.Local.Using)
                    {
                        ret.message = "请先设置参数“UploadPath”";
                    }
                }
                else
                    ret.message = "只能上传" + filter + "格式的文件";
            }
            else
                ret.message = "请先选择要上传的文件";
            return Json(ret);
        }
        [Route("download")]
        public IActionResult download()
        {
            string relative = GetRequestDecode("path");
            string title = GetRequestDecode("title");
            // Paths containing .. are refused before being joined to UploadPath; a null path goes
            // straight to the error.
            if (relative != null && !relative.Contains(".."))
            {
                string file = Wlniao.IO.PathTool.Map(new string[] { Wlniao.XServer.XStorage.UploadPath, relative });
                if (Wlniao.IO.FileEx.Exists(file))
                {
                    var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    Response.Headers.Add("Content-Disposition", "attachment;filename=" + Wlniao.Text.StringUtil.UrlEncode(title));
                    Response.Headers.Add("Content-Length", stream.Length.ToString());
                    // The whole file is read into memory before the stream is closed, and the
                    // response type is application/zip whatever the file is.
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    stream.Dispose();
                    return new FileContentResult(data, "application/zip");
                }
            }
            return ErrorMsg("要下载的文件不存在或已删除!");
        }

    }

}
