/*
 * Provides Clamp, EndsInDirectorySeparator and GetInt32 as static members of Math, Path and
 * RandomNumberGenerator.
 */
using System.Security.Cryptography;

namespace ThiepGenerator;

// Members of .NET Core that the code calls and net48 lacks, as C# 14 static extension members.
internal static class NetCompat
{
    extension(Math)
    {
        // For example, Clamp(5, 0, 3) returns 3 and Clamp(-1, 0, 3) returns 0.
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    extension(Path)
    {
        // Both separator characters count. An empty path returns false.
        public static bool EndsInDirectorySeparator(string path) =>
            path.Length > 0 && (path[path.Length - 1] == Path.DirectorySeparatorChar || path[path.Length - 1] == Path.AltDirectorySeparatorChar);
    }

    extension(RandomNumberGenerator)
    {
        public static int GetInt32(int toExclusive)
        {
            using var rng = RandomNumberGenerator.Create();
            var bytes = new byte[4];
            // The limit is the largest multiple of toExclusive that fits. With 10, the limit is
            // 4294967290.
            uint limit = uint.MaxValue - uint.MaxValue % (uint)toExclusive, value;
            // Values at or above the limit are redrawn, so each result from 0 to 9 is equally
            // likely.
            do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= limit);
            return (int)(value % (uint)toExclusive);
        }
    }
}
