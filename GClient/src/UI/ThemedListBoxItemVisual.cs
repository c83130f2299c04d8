using Microsoft.Xna.Framework;

namespace GClient.UI
{
	/// <summary>Reskins the Gum list box items the same way as menu items.</summary>
	public class ThemedListBoxItemVisual : Gum.Forms.DefaultVisuals.V3.ListBoxItemVisual
	{
		public ThemedListBoxItemVisual(
			bool fullInstantiation = true,
			bool tryCreateFormsObject = true)
			: base(fullInstantiation, tryCreateFormsObject)
		{
			if (!GuiTheme.Loaded)
			{
				// Without a loaded theme the stock Gum item look stays.
				return;
			}

			GuiTheme.ApplyPiece(Background, "list.item");
			// Hover is a translucent tint, and selection uses the theme's own color.
			HighlightedBackgroundColor = new Color(48, 86, 170, 200); // translucent hover tint
			SelectedBackgroundColor = GuiTheme.Selection;
			ForegroundColor = GuiTheme.Text;
			FocusedIndicatorColor = GuiTheme.Rim;
			(FormsControlAsObject as Gum.Forms.Controls.FrameworkElement)
				?.UpdateState(); // rebind through the new visual
		}
	}
}
