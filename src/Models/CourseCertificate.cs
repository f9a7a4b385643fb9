/*
 * Mutable record of one issued course certificate, with its issue time in milliseconds and a key
 * derived from its tool and local session.
 */
namespace BellaLio.App.Models;

public sealed class CourseCertificate
{
    public string CertificateId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string ToolType { get; set; } = "";
    public string CourseTitle { get; set; } = "";
    public string Language { get; set; } = "";
    public string StudentName { get; set; } = "";
    public int LocalSessionId { get; set; }
    public int TotalTopics { get; set; }
    public long IssuedAtMillis { get; set; }
    /// <summary>
    /// Joins ToolType and LocalSessionId with an underscore, so ToolType "x" with LocalSessionId 7
    /// gives "x_7".
    /// </summary>
    public string SessionKey => $"{ToolType}_{LocalSessionId}";
}
