using Gum.DataTypes;
using Microsoft.Xna.Framework;

namespace GClient.UI
{
	/// <summary>Reskins the Gum slider's track and thumb.</summary>
	public class ThemedSliderVisual : Gum.Forms.DefaultVisuals.V3.SliderVisual
	{
		const int ThumbWidth = 12;
		const int TrackHeight = 8;

		public ThemedSliderVisual(
			bool fullInstantiation = true,
			bool tryCreateFormsObject = true)
			: base(fullInstantiation, tryCreateFormsObject)
		{
			if (!GuiTheme.Loaded)
			{
				return;
			}

			// Track is the slider's own width minus a thumb; thumb slides inside.
			TrackInstance.Width = -ThumbWidth;
			TrackBackground.Height = TrackHeight;
			TrackBackground.Width = ThumbWidth;
			GuiTheme.ApplyPiece(TrackBackground, "slider.track");
			TrackBackgroundColor = Color.White;
			FocusedIndicatorColor = GuiTheme.Rim;
			// When there is no thumb, only the track is restyled.
			if (ThumbInstance != null)
			{
				// The thumb must not stick out above/below the track well.
				ThumbInstance.Width = ThumbWidth;
				ThumbInstance.Height = -4;
				// Only normal and hover pieces are given for the thumb.
				GuiTheme.ThemeButton(ThumbInstance, new GuiTheme.ButtonPieces
				{
					Normal = "slider.thumb",
					Hover = "slider.thumb.hover"
				});
			}
		}
	}
}
