/*
 * Wraps one certificate, required at creation, so it can be passed as a single object.
 */
namespace BellaLio.App.Models;

public sealed class CourseCertificateNav
{
    public required CourseCertificate Certificate { get; init; }
}
