/*
 * Static user id, token and user name, shared across the program.
 */
namespace ThiepGenerator
{
    public static class SessionManager
    {
        public static long IdUser { get; set; }
        public static int Token { get; set; }
        public static string Username { get; set; } = "";
    }
}
