using System;
using System.IO;
using System.Web;

namespace RALBETIX.iDAPv2.Core.Library
{
    /// <summary>
    /// Identifies the file behind a download link
    /// </summary>
    public class Urldentifier
    {
        /// <summary>
        /// Returns the name a downloaded link is stored under: the last segment of its path, without the query, URL-decoded
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public string GetFileType(string link)
        {
            return HttpUtility.UrlDecode(Path.GetFileName(new Uri(link).AbsolutePath));
        }
    }
}
