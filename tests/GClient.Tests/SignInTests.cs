/*
 * Signs accounts up and logs them in through the client's AuthService against the auth server of
 * the shared WebStandIns fixture, checking the token, case-insensitive matching of email and name,
 * and the refusal messages.
 */
using Xunit;
using GClient.Networking;

namespace GClient.Tests;

[Collection(StandInCollection.Name)]
public sealed class SignInTests(WebStandIns web)
{
    private readonly AuthService _auth = new(WebStandIns.AuthUrl + "/");

    [Fact]
    public async Task SignUpThenLogInGivesAToken()
    {
        var signup = await _auth.SignupAsync("si_new@test.invalid", "si_New", "password1");
        Assert.True(signup.Success, signup.Error);
        Assert.Equal("si_New", signup.AccountName);

        // The upper-cased email still matches, and the name keeps the casing it had at sign-up.
        var login = await _auth.LoginAsync("SI_NEW@test.invalid", "password1");
        Assert.True(login.Success, login.Error);
        Assert.Equal("si_New", login.AccountName);
        // ExpiresAt is in Unix milliseconds and must lie more than a minute ahead.
        Assert.True(login.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());
        Assert.NotEmpty(login.Token!);
    }

    [Fact]
    public async Task SignUpIsRefusedForATakenNameOrInvalidFields()
    {
        await web.NewAccountAsync("si_Taken");
        // SI_TAKEN collides with si_Taken, so names clash regardless of case.
        var taken = await _auth.SignupAsync("si_other@test.invalid", "SI_TAKEN", "password1");
        Assert.False(taken.Success);
        Assert.Equal("That account name is already taken.", taken.Error);

        var invalid = await _auth.SignupAsync("no-at-sign", "x", "short");
        Assert.False(invalid.Success);
        // All three values are bad, and the error comes back as three newline-separated lines.
        Assert.Equal(3, invalid.Error!.Split('\n').Length);
    }

    [Fact]
    public async Task LogInRefusesAWrongPassword()
    {
        await web.NewAccountAsync("si_wrong");
        var wrong = await _auth.LoginAsync("si_wrong@test.invalid", "password2");
        Assert.False(wrong.Success);
        Assert.Equal("Wrong email or password.", wrong.Error);
        // A failed log-in carries an empty token, not null.
        Assert.Equal("", wrong.Token);
    }
}
