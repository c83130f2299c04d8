using GClient.Session;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;
using System.Net.Http;
using GClient.Networking;

namespace GClient.Scenes;

/// <summary>Services every state reaches for.</summary>
public sealed class SceneContext
{
    public required Game1 Game { get; init; }
    public required NetworkClient Network { get; init; }
    public required ClientSettings Settings { get; init; }
    public required AuthService Auth { get; init; }
    public required ServerListService ServerList { get; init; }
    public required SocialClient Social { get; init; }
    public required GuiManager Gui { get; init; }
    public required ClientSession Session { get; init; }
    public required SceneManager Scenes { get; init; }
    public required UpdateService Updates { get; init; }

    /// <summary>
    /// Marshals a delegate onto the main thread.
    /// </summary>
    public required Action<Action> RunOnMainThread { get; init; }
}

/// <summary>
/// One step of the client's state machine. Scenes replace each other wholesale
/// instead of stacking, which keeps each UI tree (and its event handlers) owned
/// by exactly one scene.
/// </summary>
public abstract class Scene(SceneContext ctx)
{
    protected SceneContext Ctx { get; } = ctx;

    public abstract void Enter();
    public abstract void Exit();
    public abstract void Update(GameTime gameTime);
    public abstract void Draw(SpriteBatch spriteBatch);

    /// <summary>
    /// The transform of the scene's world content; identity unless a scene
    /// overrides it.
    /// </summary>
    public virtual Microsoft.Xna.Framework.Matrix WorldTransform =>
        Microsoft.Xna.Framework.Matrix.Identity;

    /// <summary>
    /// Extra drawing beyond the Gum tree, inside the same SpriteBatch pass.
    /// Does nothing unless a scene overrides it.
    /// </summary>
    public virtual void DrawScreen(SpriteBatch spriteBatch) { }
}

/// <summary>Owns the current scene: exits the old one, enters the new one.</summary>
public sealed class SceneManager
{
    public Scene? Current { get; private set; }

    /// <summary>
    /// The old scene's Exit runs before Current changes and before the new Enter. Its screen and
    /// handlers are torn down before the next scene builds its own. If Enter throws, Current
    /// already points at the new scene.
    /// </summary>
    public void Switch(Scene next)
    {
        Current?.Exit();
        Current = next;
        next.Enter();
    }

    /// <summary>
    /// Does nothing until the first Switch.
    /// </summary>
    public void Update(GameTime gameTime) => Current?.Update(gameTime);
    public void Draw(SpriteBatch spriteBatch) => Current?.Draw(spriteBatch);
}
