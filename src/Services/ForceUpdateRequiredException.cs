/*
 * An exception carrying the ForceUpdateInfo, with the info's Message as its message.
 */
namespace BellaLio.App.Services;

public sealed class ForceUpdateRequiredException : Exception
{
    public AppVersionService.ForceUpdateInfo Info { get; }

    public ForceUpdateRequiredException(AppVersionService.ForceUpdateInfo info)
        : base(info.Message)
    {
        Info = info;
    }
}
