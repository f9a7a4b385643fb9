using BellaLio.App.Services;
using Xunit;

namespace BellaLio.App.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignUpThenSignInGivesAUserAndAToken()
    {
        var email = await StandIn.SignInNewUserAsync();

        Assert.Equal(email, AppServices.Auth.CurrentUser?.Email);
        Assert.False(string.IsNullOrEmpty(await AppServices.Auth.GetIdTokenAsync()));
    }
}
