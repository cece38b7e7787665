namespace RALBETIX.iDAPv2.Core.Library.Models
{
    /// <summary>
    /// A data set to download and the data lake container and folder it goes to
    /// </summary>
    public class DownloadLinkParameters
    {
        /// <summary>
        /// An empty Container or Folder is taken from the pipeline's DefaultSettings.
        /// </summary>
        public string Link { get; set; }
        public string Container { get; set; }
        public string Folder { get; set; }
        public string DownloadType { get; set; }
    }
}
