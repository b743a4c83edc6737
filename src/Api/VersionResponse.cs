/*
 * The version check reply: whether an update is required, whether a newer version exists, and the
 * link to it.
 */
namespace ThiepGenerator
{
    public class VersionResponse : ApiResponse
    {
        public bool NeedUpdate { get; set; }
        public bool HasNewVersion { get; set; }
        public string LatestVersion { get; set; } = "";
        public string? LinkUpdate { get; set; }
    }
}
