/*
 * Common reply fields: a success flag, a server message and a Code string.
 */
namespace ThiepGenerator
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Code { get; set; }
    }
}
