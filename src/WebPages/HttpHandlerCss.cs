/*
 * Serves CSS files from disk, using a copy in a "zh-cn" subfolder next to the requested file when
 * the browser's first preferred language is simplified Chinese. The ETag is a Base64 MD5 hash of
 * the chosen file's bytes. The response is 304 only when both If-Modified-Since and the ETag
 * match. Otherwise it sets hour-long cache headers and transmits the file.
 */
using System;
using System.IO;
using System.Web;
using System.Security.Cryptography;

namespace GarreLix.WebPages
{
    public class HttpHandlerCss : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// The handler is reusable, so one instance can serve many requests at once; each thread
        /// therefore keeps its own MD5 instance.
        /// </summary>
        [ThreadStatic]
        private static MD5 md5;

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // A ThreadStatic field starts as null on every new thread, so the hasher is created
            // lazily here.
            if (md5 == null)
                md5 = new MD5CryptoServiceProvider();
            string file = context.Request.PhysicalPath;
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }

            DateTime lastModifiedSince = String.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"]) ?
                DateTime.MinValue : (DateTime.Parse(context.Request.Headers["If-Modified-Since"]).ToUniversalTime());
            string clientEtag = (String.IsNullOrEmpty(context.Request.Headers["If-None-Match"]) ?
                null : context.Request.Headers["If-None-Match"]);
            // 获取客户端语言
            string lang = GetLangCode(context);
            string fileName = Path.GetFileName(file);
            // 对中文进行特殊处理，需要文件保存在ZH-CN
            if (lang != null)
            {
                // A header such as "zh-CN;q=0.9,en" yields "zh-CN", which matches in any letter
                // case.
                if (lang.ToLower() == "zh-cn" || lang.ToLower() == "zh-hans" || lang.ToLower() == "zh-chs")
                {
                    string dir = file.Substring(0, file.LastIndexOf(Path.DirectorySeparatorChar));
                    if (File.Exists(Path.Combine(dir, "zh-cn", fileName)))
                        file = Path.Combine(dir, "zh-cn", fileName);
                }
            }
            // Formatting as "r" and parsing back drops sub-second precision to match the header's
            // whole seconds. For example, 10:00:00.750 becomes 10:00:00, so a client echoing
            // 10:00:00 gets 304.
            DateTime lastModified = DateTime.Parse(new FileInfo(file).LastWriteTimeUtc.ToString("r")).ToUniversalTime();
            string etag;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                etag = Convert.ToBase64String(md5.ComputeHash(fs));

            // A client that sends only one of the two validators always receives the full file.
            if (lastModified <= lastModifiedSince &&
                clientEtag != null && clientEtag == etag)
            {
                context.Response.StatusCode = 304;
                return;
            }

            #region New Cache
            HttpCachePolicy cache = context.Response.Cache;
            cache.AppendCacheExtension("max-age=3600");
            cache.AppendCacheExtension("must-revalidate");
            cache.AppendCacheExtension("proxy-revalidate");
            cache.SetCacheability(HttpCacheability.ServerAndPrivate);
            cache.SetOmitVaryStar(true);
            cache.SetLastModified(lastModified);
            cache.SetExpires(DateTime.UtcNow.AddSeconds(3600));
            cache.SetETag(etag);
            #endregion

            context.Response.ContentType = "text/css";

            context.Response.TransmitFile(file);
        }

        private string GetLangCode(HttpContext context)
        {
            // Get request web page language.
            HttpRequest request = context.Request;
            string rawlang = request.Headers["Accept-Language"];
            if (String.IsNullOrEmpty(rawlang)) return null;

            #region remove ';' character.
            string[] langs = rawlang.Split(',');
            // Only the first entry is used. It is trimmed only when it carries a ';' parameter.
            string lang = langs[0];
            int idx = lang.IndexOf(';');
            if (idx != -1)
            {
                lang = lang.Substring(0, idx).Trim();
            }
            #endregion
            return lang;
        }
    }
}
