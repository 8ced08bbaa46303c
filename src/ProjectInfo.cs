/*
 * Holds the application version as a compile-time constant string.
 */
namespace ProjectDatabase
{
    public static class ProjectInfo
    {
        public const string Version = "1.1.0";
    }
}
