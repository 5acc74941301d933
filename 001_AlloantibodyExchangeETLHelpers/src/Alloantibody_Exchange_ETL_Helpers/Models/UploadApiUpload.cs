/*
 * The site, query name and result text posted to the upload endpoint.
 */
namespace Alloantibody_Exchange_ETL_Helpers.Models
{
    public class UploadApiUpload
    {
        public int SiteId { get; set; }
        public string QueryName { get; set; }
        public string Upload { get; set; }
    }
}
