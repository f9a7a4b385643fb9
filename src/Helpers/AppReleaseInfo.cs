/*
 * Compile-time release constants: version code 23, display name "1.0.23", and platform string.
 */
namespace BellaLio.App.Helpers;

public static class AppReleaseInfo
{
    public const int VersionCode = 23;
    public const string VersionName = "1.0.23";
    public const string Platform = "windows";
}
