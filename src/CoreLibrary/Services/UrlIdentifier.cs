using System;
using System.IO;
using System.Web;

namespace RALBETIX.iDAPv2.Core.Library
{
    /// <summary>
    /// Identifies the file behind a download link
    /// </summary>
    public class UrlIdentifier
    {
        /// <summary>
        /// Returns the name a downloaded link is stored under: the file name of its URL-decoded path, without the query
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public string GetFileName(string link)
        {
            return Path.GetFileName(HttpUtility.UrlDecode(new Uri(link).AbsolutePath));
        }
    }
}
