/*
 * Three resume PDF template choices; Classic is 0, the default value.
 */
namespace BellaLio.App.Helpers;

public enum ResumePdfTemplate
{
    Classic,
    Modern,
    Minimal
}
