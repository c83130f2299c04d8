/*
 * Defines a scene whose Enter, Exit, Update and Draw all do nothing, so while it is current
 * nothing is shown or updated.
 */
using GClient.UI;
using RenderingLibrary;

namespace GClient.Scenes;

public sealed class LoginServerScene(SceneContext ctx) : Scene(ctx)
{
    public override void Enter() { }
    public override void Exit() { }
    public override void Update(Microsoft.Xna.Framework.GameTime gameTime) { }
    public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch) { }
}
