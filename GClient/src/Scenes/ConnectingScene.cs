using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Scenes;

/// <summary>
/// Shown while the session connects, and when the Login Server cannot be reached: a status box,
/// with Retry and Sign out when <paramref name="canRetry"/> is set.
/// </summary>
public sealed class ConnectingScene(SceneContext ctx, string status, bool canRetry = false) : Scene(ctx)
{
    private StatusScreen _screen = null!;

    public override void Enter()
    {
        _screen = new StatusScreen();
        _screen.RetryRequested += OnRetry;
        _screen.SignOutRequested += OnSignOut;
        _screen.Show(status, showActions: canRetry);
    }

    public override void Exit()
    {
        _screen.RetryRequested -= OnRetry;
        _screen.SignOutRequested -= OnSignOut;
        _screen.Hide();
    }

    // The Gum tree draws the screen; there is nothing to update.
    public override void Update(GameTime gameTime) { }
    public override void Draw(SpriteBatch spriteBatch) { }

    private void OnRetry() => Ctx.Session.RequestRetry();
    private void OnSignOut() => Ctx.Session.RequestSignOut("Signed out.");
}
