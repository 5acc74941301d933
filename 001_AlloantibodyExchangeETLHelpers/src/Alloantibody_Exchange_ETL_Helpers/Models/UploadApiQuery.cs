/*
 * The query name and SQL text returned by the query endpoint.
 */
namespace Alloantibody_Exchange_ETL_Helpers.Models
{
    public class UploadApiQuery
    {
        public string QueryName { get; set; }
        public string Query { get; set; }
    }
}
