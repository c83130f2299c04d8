using RalmeRen.Players;

namespace GClient.Scripting;

/// <summary>
/// The local player as the scripts see it: on a game server the world's own player, on the Login
/// Server a stand-in with no world.
/// </summary>
public interface ILocalPlayer
{
    uint PlayerId { get; }
    string Account { get; }
    string Nick { get; }
    /// <summary>Position in tiles.</summary>
    float X { get; }
    float Y { get; }
    string Chat { get; }
    Direction Direction { get; }
    string Ani { get; }
    /// <summary>JSON object of replaced animation names, from → to.</summary>
    string ReplacedAnisJson { get; }
    /// <summary>JSON object of replaced tileset names.</summary>
    string ReplacedTilesJson { get; }
    /// <summary>The current level or gmap name.</summary>
    string Level { get; }
    bool Instanced { get; }
    string Head { get; }
    string Body { get; }
    PlayerColors Colors { get; }
    float ZoomFactor { get; }
    void MoveTo(float x, float y);
    void SetDirection(Direction direction);
    /// <summary>Sets the chat text and sends it.</summary>
    void SetChat(string text);
    void SetHead(string head);
    void SetBody(string body);
    void SetColors(PlayerColors colors);
    void SetZoomFactor(float zoom);
    /// <summary>A screen point in world tiles.</summary>
    (float X, float Y) ScreenToWorldTiles(float screenX, float screenY);
}
