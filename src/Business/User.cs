/*
 * Resolves a display name and an avatar path for a user, identified by a workspace key and a user
 * id, by looking the user up through a Dingtalk contact client built from per-key credentials.
 * GetName keeps an in-memory cache keyed by wkey and userid joined without a separator. Successful
 * lookups are kept for one minute, and code "60121" fallbacks for thirty. GetAvatar caches on disk
 * under the upload avatar folder, serving an existing .jpg or .png before downloading the remote
 * image.
 */
using Wlniao.Dingtalk;
using Wlniao.IO;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.XServer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;

namespace app.Business
{
    public class User
    {
        /// <summary>
        /// Values are anonymous objects read through dynamic, so every stored object must expose
        /// name and expire members.
        /// </summary>
        static ConcurrentDictionary<string, dynamic> cacheUser = new ConcurrentDictionary<string, dynamic>();

        public static string GetName(string wkey, string userid)
        {
            // An entry is served only while its expire time is in the future; expired entries stay
            // in the dictionary until they are overwritten.
            if (cacheUser.ContainsKey(wkey + userid) && cacheUser[wkey + userid].expire > DateTime.Now)
            {
                return cacheUser[wkey + userid].name;
            }
            string appkey = Context.GetDingAppkey(wkey);
            string secret = Context.GetDingSecret(wkey);
            if (!string.IsNullOrEmpty(appkey) && !string.IsNullOrEmpty(secret))
            {
                var ding = new ClientContact(appkey, secret);
                var dingResult = ding.GetUser(userid);
                if (dingResult.success)
                {
                    var user = new
                    {
                        name = dingResult.data.name,
                        avatar = dingResult.data.avatar,
                        mobile = dingResult.data.mobile,
                        position = dingResult.data.position,
                        department = dingResult.data.department,

                        expire = DateTime.Now.AddMinutes(1)
                    };

                    if (cacheUser.ContainsKey(wkey + userid))
                    {
                        cacheUser[wkey + userid] = user;
                    }
                    else
                    {
                        cacheUser.TryAdd(wkey + userid, user);
                    }                   
                    return dingResult.data.name;
                }
                else if(dingResult.code== "60121")
                {
                    // The id is treated as numeric after dropping '-' and '_': for example,
                    // "123-456" becomes "123456" and yields an empty name, while other ids are
                    // title-cased by StringUtil.GetTitleCase.
                    var fallback = new { name = (StringUtil.IsNumber(userid.Replace("-", "").Replace("_", "")) ? "" : StringUtil.GetTitleCase(userid)), expire = DateTime.Now.AddMinutes(30) };
                    cacheUser.TryAdd(wkey + userid, fallback);
                    return fallback.name;
                }
            }
            // This is reached when credentials are missing or the lookup fails with another code;
            // nothing is cached, so the next call queries again.
            if (!string.IsNullOrEmpty(wkey))
            {
                return StringUtil.Ellipsis(userid, 18, "").Trim('-');
            }
            return "";
        }
        public static string GetAvatar(string wkey, string userid)
        {
            if (!string.IsNullOrEmpty(userid))
            {
                string path = "/avatar/" + wkey + "_" + userid + ".jpg";
                string filename = PathTool.Map(XStorage.UploadPath + path);
                // The resolved file must lie inside the avatar folder plus a trailing separator;
                // an id containing path segments that resolve elsewhere returns the default image.
                var avatarRoot = System.IO.Path.GetFullPath(PathTool.Map(XStorage.UploadPath + "/avatar")).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
                if (!System.IO.Path.GetFullPath(filename).StartsWith(avatarRoot, StringComparison.Ordinal))
                {
                    return "/avatar.png";
                }
                if (FileEx.Exists(filename))
                {
                    return path;
                }
                if (FileEx.Exists(filename.Replace(".jpg", ".png")))
                {
                    return path.Replace(".jpg", ".png");
                }
                
                string appkey = Context.GetDingAppkey(wkey);
                string secret = Context.GetDingSecret(wkey);
                if (!string.IsNullOrEmpty(appkey) && !string.IsNullOrEmpty(secret))
                {
                    // The directory is created first so that DownloadFile has a place to write.
                    var dir = System.IO.Path.GetDirectoryName(filename);
                    if(!System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    var ding = new ClientContact(appkey, secret);
                    var dingResult = ding.GetUser(userid);
                    if (dingResult.success && !string.IsNullOrEmpty(dingResult.data.avatar))
                    {
                        // The stored extension follows the remote URL's ending, so later calls
                        // find the file through the .png check above.
                        if(dingResult.data.avatar.EndsWith(".png"))
                        {
                            path = path.Replace(".jpg", ".png");
                            filename = filename.Replace(".jpg", ".png");
                        }

                        try
                        {
                            using WebClient client = new WebClient();
                            client.DownloadFile(dingResult.data.avatar, filename);
                            return path;
                        }
                        catch (Exception ex)
                        {
                            // A failed download is only logged, and the method then returns the
                            // default image.
                            Loger.Error(ex.Message);
                        }
                    }
                    else if (dingResult.code == "60121")
                    {
                        // Copying the default image into this user's .png name lets later calls
                        // return that file without a remote lookup; this call itself still returns
                        // "/avatar.png".
                        FileEx.Copy(PathTool.Map("/wwwroot/avatar.png"), filename.Replace(".jpg", ".png"));
                    }
                }        
            }
            
            return "/avatar.png";
        }
    }
}
