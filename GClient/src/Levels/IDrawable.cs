using Microsoft.Xna.Framework.Graphics;

namespace GClient.Levels;

/// <summary>Something that draws itself into the scene's world sprite batch.</summary>
public interface IDrawable
{
    void Draw(SpriteBatch spriteBatch);
}
