/*
 * Builds one instance of each service the first time any member of the class is read; static
 * property initializers run top to bottom, so Config is loaded before the services that take it,
 * and services given Auth share that one instance.
 */
using BellaLio.App.Helpers;

namespace BellaLio.App.Services;

/// <summary>
/// The composition root: creates each of the app's services once, in dependency order, and hands
/// them out to pages, controls and helpers.
/// </summary>
public static class AppServices
{
    public static AppConfig Config { get; } = AppConfig.Load();
    public static FirebaseAuthService Auth { get; } = new(Config);
    /// <summary>
    /// A line moved above one it reads would receive null, since a later property has not been set
    /// yet.
    /// </summary>
    public static DeviceSessionStore DeviceSession { get; } = new(Config, Auth);
    public static ToolAccessStore ToolAccess { get; } = new(Config, Auth);
    public static ApiService Api { get; } = new(Config, Auth);
    public static ChatService Chat { get; } = new(Api);
    public static SpeechService Speech { get; } = new();
    public static UnityHostService Unity { get; } = new(Config);
    public static FirestoreCertificateService Certificates { get; } = new(Config, Auth);
    public static CertificateEmailService CertificateEmail { get; } = new(Config, Auth);
    public static StudyLearnService StudyLearn { get; } = new(Api);
    public static TestApiService TestApi { get; } = new(Api);
    public static StudentDashboardSyncService DashboardSync { get; } = new(Api);
    public static StudentDashboardLockService DashboardLock { get; } = new(Config, Auth);
    public static AppVersionService Version { get; } = new(Config);
    public static AppDispatcher Dispatcher { get; } = new();
}
