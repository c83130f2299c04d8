// Stand-in for the Login Server: token login, then the system scripts (scripts/system with the
// System flag, scripts/persistent with the Persistent flag) that draw the hub, and the answers to
// the hub's triggerServer calls.
using System.Text.Json;
using RalmeRen.Networking.Packets;

namespace GClient.StandIns;

public sealed class LoginServer : StandInServer
{
    protected override string Tag => "login";

    public LoginServer(string dataDir) : base(dataDir, "login-server.key")
    {
        foreach (var script in Content.Scripts("system").Values)
            Weapons[script.Name] = (script, WeaponFlags.System);
        foreach (var script in Content.Scripts("persistent").Values)
            Weapons[script.Name] = (script, WeaponFlags.Persistent);
    }

    protected override void OnLogin(Client c)
    {
        c.Send(new LoginResponsePacket { Success = true, PlayerId = c.Id });
        SendWeaponList(c);
    }

    /// <summary>"hello" answers with the message of the day and who is online; anything else is echoed.</summary>
    protected override void OnTriggerServer(Client c, TriggerServerPacket trigger)
    {
        var args = JsonSerializer.Deserialize<JsonElement[]>(trigger.ParamsJson) ?? [];
        object[] reply = args.Length > 0 && args[0].ValueKind == JsonValueKind.String && args[0].GetString() == "hello"
            ? ["motd", $"Welcome to the Login Server, {c.Account}!",
               Clients.Where(o => o.LoggedIn).Select(o => o.Account).Distinct().ToArray()]
            : ["echo", .. args];
        c.Send(new TriggerClientPacket { ScriptType = "weapon", Name = trigger.Name, ParamsJson = JsonSerializer.Serialize(reply) });
    }
}
