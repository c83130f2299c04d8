using System;
using Gum.DataTypes;
using Microsoft.Xna.Framework;

namespace GClient.UI
{
	/// <summary>Renders a Gum radiobutton as one of the theme's markers.</summary>
	public class ThemedRadioButtonVisual : Gum.Forms.DefaultVisuals.V3.RadioButtonVisual
	{
		const int Size = 14;

		public ThemedRadioButtonVisual(
			bool fullInstantiation = true,
			bool tryCreateFormsObject = true)
			: base(fullInstantiation, tryCreateFormsObject)
		{
			if (!GuiTheme.Loaded)
			{
				return;
			}

			RadioBackground.Width = Size;
			RadioBackground.Height = Size;
			// The label starts 6 px after the 14 px marker, and its width is cut by the same 20
			// px.
			TextInstance.X = Size + 6;
			TextInstance.Width = -(Size + 6);
			BackgroundColor = Color.White;
			ForegroundColor = GuiTheme.Text;
			FocusedIndicatorColor = GuiTheme.Rim;

			// The stock states restyle the background, so hook each state's apply
			// and put our pieces on top of it every refresh.
			foreach (var state in RadioButtonCategory.States)
			{
				var stock = state.Apply;
				// The piece is chosen from the state name: names ending in "On" use radio.on, and
				// names starting with "Disabled" are greyed.
				bool on = state.Name.EndsWith("On", StringComparison.Ordinal);
				bool disabled = state.Name.StartsWith("Disabled", StringComparison.Ordinal);
				state.Apply = () =>
				{
					// The stock apply runs first so the theme piece and grey tint overwrite what
					// it sets.
					stock?.Invoke();
					GuiTheme.ApplyPiece(RadioBackground, on ? "radio.on" : "radio.off");
					if (disabled)
					{
						RadioBackground.Color = new Color(150, 150, 160);
					}

					Radio.Visible = false; // no ghost square inside the marker
				};
			}

			// Sets the piece for the initial look, before any state has been applied.
			GuiTheme.ApplyPiece(RadioBackground, "radio.off");
			Radio.Visible = false;
			(FormsControlAsObject as Gum.Forms.Controls.FrameworkElement)?.UpdateState();
		}
	}
}
