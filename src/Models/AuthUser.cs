/*
 * Holds a user's Uid, email and tokens; RefreshToken may be null and IdToken starts as an empty
 * string.
 */
namespace BellaLio.App.Models;

public sealed class AuthUser
{
    public required string Uid { get; set; }
    public required string Email { get; set; }
    public string? RefreshToken { get; set; }
    public string IdToken { get; set; } = "";
}
