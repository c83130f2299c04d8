using Xunit;
using GClient.Networking;

namespace GClient.Tests;

[Collection(StandInCollection.Name)]
public sealed class SocialTests(WebStandIns web)
{
    private static readonly SocialServer Hub = new("Login Server", "127.0.0.1", 14901);
    private static readonly SocialServer World = new("Stand-in World", "127.0.0.1", 14902);

    [Fact]
    public async Task FriendsAddAndRemoveFollowPresence()
    {
        var ben = await web.NewAccountAsync("so_ben");
        using var ann = new SocialPeer(await web.NewAccountAsync("so_ann"), Hub);
        ann.Do(c => c.AddFriend("SO_BEN"));
        Assert.Equal("friend so_ben False -", ann.Next("friend "));

        using (var benPeer = new SocialPeer(ben, Hub))
        {
            Assert.Equal("friend so_ben True Login Server", ann.Next("friend "));
            benPeer.Do(c => c.Start(ben.AccountName!, ben.Token!, World));
            Assert.Equal("friend so_ben True Stand-in World", ann.Next("friend "));
        }
        Assert.Equal("friend so_ben False -", ann.Next("friend "));

        ann.Do(c => c.RemoveFriend("so_ben"));
        Assert.Equal("removed so_ben", ann.Next("removed"));
        Assert.Empty(ann.Client.Friends);
    }

    [Fact]
    public async Task FriendChangesTheServiceRefusesAreReported()
    {
        using var eve = new SocialPeer(await web.NewAccountAsync("so_eve"), Hub);
        eve.Do(c => c.AddFriend("so_nobody"));
        Assert.Equal("friend-error so_nobody not_found", eve.Next("friend-error"));
        eve.Do(c => c.AddFriend("so_eve"));
        Assert.Equal("friend-error so_eve self", eve.Next("friend-error"));
        eve.Do(c => c.RemoveFriend("so_eve"));
        Assert.Equal("friend-error so_eve not_friend", eve.Next("friend-error"));
    }

    [Fact]
    public async Task PmReachesTheOtherClientAndFailsForUnknownOrOfflineAccounts()
    {
        using var pia = new SocialPeer(await web.NewAccountAsync("so_pia"), World);
        using var pete = new SocialPeer(await web.NewAccountAsync("so_pete"), Hub);
        pia.Do(c => c.SendPm("SO_PETE", "hello there"));
        Assert.Equal("pm so_pia Stand-in World False hello there", pete.Next("pm "));

        pia.Do(c => c.SendPm("so_ghost", "hi"));
        Assert.Equal("pm-failed so_ghost unknown_account", pia.Next("pm-failed"));
        await web.NewAccountAsync("so_away");
        pia.Do(c => c.SendPm("so_away", "hi"));
        Assert.Equal("pm-failed so_away offline", pia.Next("pm-failed"));
    }
}
