/*
 * The login or registration reply, adding IdUser, Token and Username to the shared fields.
 */
namespace ThiepGenerator
{
    public class LoginResponse : ApiResponse
    {
        public long IdUser { get; set; }
        public int Token { get; set; }
        public string Username { get; set; } = "";
    }
}
