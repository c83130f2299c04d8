using Xunit;
using GClient.Networking;
using GClient.StandIns;

namespace GClient.Tests;

[Collection(StandInCollection.Name)]
public sealed class SignInTests(WebStandIns web)
{
    private readonly AuthService _auth = new(WebStandIns.AuthUrl + "/");

    [Fact]
    public async Task SignUpThenLogInGivesATokenTheLoginServerAccepts()
    {
        var signup = await _auth.SignupAsync("si_new@test.invalid", "si_New", "password1");
        Assert.True(signup.Success, signup.Error);
        Assert.Equal("si_New", signup.AccountName);

        var login = await _auth.LoginAsync("SI_NEW@test.invalid", "password1");
        Assert.True(login.Success, login.Error);
        Assert.Equal("si_New", login.AccountName);
        Assert.True(login.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());
        Assert.True(AuthTokens.TryGetAccount(login.Token!, out var account));
        Assert.Equal("si_New", account);
        Assert.False(AuthTokens.TryGetAccount("not-a-token", out _));
    }

    [Fact]
    public async Task SignUpIsRefusedForATakenNameOrInvalidFields()
    {
        await web.NewAccountAsync("si_Taken");
        var taken = await _auth.SignupAsync("si_other@test.invalid", "SI_TAKEN", "password1");
        Assert.False(taken.Success);
        Assert.Equal("That account name is already taken.", taken.Error);

        var invalid = await _auth.SignupAsync("no-at-sign", "x", "short");
        Assert.False(invalid.Success);
        Assert.Equal(3, invalid.Error!.Split('\n').Length);
    }

    [Fact]
    public async Task LogInRefusesAWrongPasswordOrUnknownEmail()
    {
        await web.NewAccountAsync("si_wrong");
        var wrong = await _auth.LoginAsync("si_wrong@test.invalid", "password2");
        Assert.False(wrong.Success);
        Assert.Equal("Wrong email or password.", wrong.Error);
        Assert.Equal("", wrong.Token);
        Assert.Equal("Wrong email or password.", (await _auth.LoginAsync("nobody@test.invalid", "password1")).Error);
    }

    [Fact]
    public async Task ServerListNamesAGameServerAndCountsPlayersOnIt()
    {
        var lister = new ServerListService(WebStandIns.ListerUrl);
        var list = await lister.GetServersAsync();
        Assert.True(list.Success, list.Error);
        var world = Assert.Single(list.Servers);
        Assert.Equal("127.0.0.1", world.Ip);
        Assert.NotEqual(14901, world.Port);   // not the Login Server
        Assert.Equal(0, world.Players);

        using (new SocialPeer(await web.NewAccountAsync("si_player"), new SocialServer(world.Name, world.Ip, world.Port)))
            Assert.Equal(1, Assert.Single((await lister.GetServersAsync()).Servers).Players);
    }
}
