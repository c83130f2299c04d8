// Stand-in for the auth web service's token check, as the Login Server and game servers ask it.
namespace GClient.StandIns;

/// <summary>Looks session tokens up in the store of the auth stand-in that <see cref="WebServices"/>
/// started last; without a running auth stand-in no token is valid.</summary>
public static class AuthTokens
{
    internal static AccountStore? Store;

    public static bool TryGetAccount(string token, out string account)
    {
        account = "";
        return Store?.TryGetAccount(token, out account) == true;
    }
}
