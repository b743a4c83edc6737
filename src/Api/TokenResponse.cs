/*
 * A server reply carrying a numeric Token beside the shared status fields.
 */
namespace ThiepGenerator
{
    public class TokenResponse : ApiResponse
    {
        public int Token { get; set; }
    }
}
