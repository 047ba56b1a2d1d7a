// Stand-in for the Wlniao.XCore package, which no registry here serves: only the members that the project calls.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Wlniao
{
    public class ApiResult<T>
    {
        public bool success { get; set; }
        public string code { get; set; } = "";
        public string message { get; set; } = "";
        public T data { get; set; }
    }

    public static class Convert
    {
        public static long ToLong(string value)
        {
            return long.TryParse(value, out var number) ? number : 0;
        }
    }

    public static class DateTools
    {
        public static DateTime GetNow()
        {
            return DateTime.Now;
        }
        public static long GetUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }

    public static class StringExtensions
    {
        public static string[] SplitBy(this string text)
        {
            return text.SplitBy(new string[] { "," });
        }
        public static string[] SplitBy(this string text, string[] separators)
        {
            return (text ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>AES-GCM under the SHA-256 of the key; the text carries its own nonce, so the iv is not needed. Hex keeps it cookie safe.</summary>
    public static class Encryptor
    {
        public static string AesEncrypt(string text, string key)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            var result = new byte[12 + plain.Length + 16];
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
            {
                aes.Encrypt(result.AsSpan(0, 12), plain, result.AsSpan(12, plain.Length), result.AsSpan(12 + plain.Length));
            }
            return System.Convert.ToHexString(result);
        }
        public static string AesDecrypt(string text, string key, string iv)
        {
            try
            {
                var data = System.Convert.FromHexString(text ?? "");
                var plain = new byte[data.Length - 28];
                using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
                {
                    aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(12 + plain.Length), plain);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}

namespace Wlniao.Text
{
    public static class StringUtil
    {
        public static bool IsNumber(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit);
        }
        public static string GetTitleCase(string text)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text ?? "");
        }
        public static string Ellipsis(string text, int length, string suffix)
        {
            text = text ?? "";
            return text.Length > length ? text.Substring(0, length) + suffix : text;
        }
        public static string CreateRndStrE(int length)
        {
            return RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
        }
        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }
    }
}

namespace Wlniao.IO
{
    public static class PathTool
    {
        /// <summary>The path under the current directory, leading slashes dropped.</summary>
        public static string Map(string path)
        {
            return Map(new string[] { path });
        }
        public static string Map(string[] parts)
        {
            var relative = string.Join("/", parts.Select(a => (a ?? "").Trim('/', '\\')).Where(a => a.Length > 0));
            return Path.Combine(Directory.GetCurrentDirectory(), relative);
        }
    }

    public static class FileEx
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }
        public static void Copy(string source, string target)
        {
            File.Copy(source, target, true);
        }
    }
}

namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace Wlniao.XServer
{
    /// <summary>Local storage only: files go under UploadPath, which the program sets from its settings.</summary>
    public static class XStorage
    {
        public static string UploadPath { get; set; }

        public static class Local
        {
            public static bool Using { get { return !string.IsNullOrEmpty(UploadPath); } }
        }

        public static bool Upload(string target, Stream stream)
        {
            using (stream)
            {
                if (!Local.Using)
                {
                    return false;
                }
                var file = Wlniao.IO.PathTool.Map(new string[] { UploadPath, target });
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var output = File.Create(file))
                {
                    stream.CopyTo(output);
                }
                return true;
            }
        }
        public static string ConvertUrlToFullUrl(string url)
        {
            return "/" + (url ?? "").TrimStart('/');
        }
    }
}
