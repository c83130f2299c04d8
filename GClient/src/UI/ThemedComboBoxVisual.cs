using Gum.Converters;
using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;

namespace GClient.UI
{
	/// <summary>Reskins the Gum combo box: recessed well plus our small down arrow.</summary>
	public class ThemedComboBoxVisual : Gum.Forms.DefaultVisuals.V3.ComboBoxVisual
	{
		const int Arrow = 14;

		public ThemedComboBoxVisual(
			bool fullInstantiation = true,
			bool tryCreateFormsObject = true)
			: base(fullInstantiation, tryCreateFormsObject)
		{
			// Without a loaded theme the stock Gum look stays.
			if (!GuiTheme.Loaded)
			{
				return;
			}

			GuiTheme.ApplyPiece(Background, "textedit");
			BackgroundColor = Color.White;
			ForegroundColor = GuiTheme.Text;
			FocusedIndicatorColor = GuiTheme.Rim;

			// Replace the Gum arrow sprite with our down-arrow piece, in the right rect.
			var texture = GuiTheme.Texture;
			// If the texture or piece is missing, the stock arrow stays, but the text inset below
			// still applies.
			if (texture != null
				&& GuiTheme.TryGetPiece("scrollbar.down", out var arrow))
			{
				DropdownIndicator.Texture = texture;
				DropdownIndicator.TextureAddress = TextureAddress.Custom;
				DropdownIndicator.TextureLeft = arrow.Rect.X;
				DropdownIndicator.TextureTop = arrow.Rect.Y;
				DropdownIndicator.TextureWidth = arrow.Rect.Width;
				DropdownIndicator.TextureHeight = arrow.Rect.Height;
				DropdownIndicator.Rotation = 0; // the theme supplies the right arrow
				DropdownIndicator.WidthUnits = DimensionUnitType.Absolute;
				DropdownIndicator.HeightUnits = DimensionUnitType.Absolute;
				DropdownIndicator.Width = Arrow;
				DropdownIndicator.Height = Arrow;
				DropdownIndicator.XUnits = GeneralUnitType.PixelsFromLarge;
				DropdownIndicator.XOrigin = HorizontalAlignment.Right;
				// Measured from the right edge with a right origin, so the arrow's right side sits
				// 5 px inside the box, centered vertically.
				DropdownIndicator.X = -5;
				DropdownIndicator.YUnits = GeneralUnitType.PixelsFromMiddle;
				DropdownIndicator.YOrigin = VerticalAlignment.Center;
				DropdownIndicator.Y = 0;
				// A white tint leaves the piece's own colors unchanged.
				DropdownIndicatorColor = Color.White;
			}

			// The Gum default insets the selection text for its own arrow.
			TextInstance.Width = -30;
			// Text starts 6 px from the left edge, and its width leaves 30 px clear for the arrow.
			TextInstance.X = 6;
			TextInstance.XUnits = GeneralUnitType.PixelsFromSmall;
			TextInstance.XOrigin = HorizontalAlignment.Left;
			(FormsControlAsObject as Gum.Forms.Controls.FrameworkElement)?.UpdateState();
		}
	}
}
