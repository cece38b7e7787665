using System.Collections.Generic;

namespace RALBETIX.iDAPv2.Core.Library.Models
{
    /// <summary>
    /// The settings a pipeline function is started with: the items to process and the defaults for them
    /// </summary>
    public class PipelineSettings
    {
        /// <summary>
        /// An item with missing values only sets the error message; later items are still
        /// processed.
        /// </summary>
        public List<DownloadLinkParameters> Downloads { get; set; }
        public DefaultSettings DefaultSettings { get; set; }
    }
}
