using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;

namespace GClient.UI
{
	/// <summary>
	/// Reskins the Gum list box with the theme's scroll piece.
	/// </summary>
	public class ThemedListBoxVisual : Gum.Forms.DefaultVisuals.V3.ListBoxVisual
	{
		public ThemedListBoxVisual(
			bool fullInstantiation = true,
			bool tryCreateFormsObject = true)
			: base(fullInstantiation, tryCreateFormsObject)
		{
			// Without a loaded theme the stock Gum look stays.
			if (!GuiTheme.Loaded)
			{
				return;
			}

			// The scroll piece is the list's frame.
			GuiTheme.ApplyPiece(Background, "scroll");

			// A white tint shows the frame piece in its own colors.
			BackgroundColor = Color.White;
			FocusedIndicatorColor = GuiTheme.Rim;
		}
	}
}
