/*
 * Reads a tenant's DingTalk corp id, app key and secret from the program's settings under
 * Dingtalk:{wkey}:CorpId, AppKey or Secret; each gives null before Settings is set or when that
 * key is absent.
 */
using Microsoft.Extensions.Configuration;

namespace app.Business
{
    public class Context
    {
        /// <summary>The program's settings, handed over by Program.cs.</summary>
        public static IConfiguration Settings;

        public static string GetDingCorpId(string wkey)
        {
            return Settings?["Dingtalk:" + wkey + ":CorpId"];
        }
        public static string GetDingAppkey(string wkey)
        {
            return Settings?["Dingtalk:" + wkey + ":AppKey"];
        }
        public static string GetDingSecret(string wkey)
        {
            return Settings?["Dingtalk:" + wkey + ":Secret"];
        }
    }
}
