/*
 * A reply that carries a list of ThiepItem in Data, which may be null.
 */
namespace ThiepGenerator
{
    public class ThiepListResponse : ApiResponse
    {
        public List<ThiepItem>? Data { get; set; }
    }
}
