/*
 * Shows a fixed-width box near the top of the screen with a status message and, optionally, Retry
 * and Sign out buttons, whose clicks are raised again as RetryRequested and SignOutRequested. Show
 * can be called again to change the message; it adds the panel to Gum's root only on the first
 * call after a Hide, tracked by _attached.
 */
using System;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;

namespace GClient.UI
{
	/// <summary>The connecting / retrying / error screen.</summary>
	public sealed class StatusScreen
	{
		const int Width = 420;
		readonly Gum.Forms.Controls.Panel _root;
		readonly Gum.Forms.Controls.Label _status;
		readonly Gum.Forms.Controls.Button _retry;
		readonly Gum.Forms.Controls.Button _signOut;
		bool _attached;

		public event Action RetryRequested;
		public event Action SignOutRequested;

		public StatusScreen()
		{
			_root = new Gum.Forms.Controls.Panel { Name = "statusRoot", Width = Width, Height = 190 };
			_root.Anchor(Gum.Wireframe.Anchor.Top);
			_root.Y = 40;

			var backdrop = new RectangleRuntime(true)
			{
				IsFilled = true, FillColor = new Color(24, 28, 38, 230)
			};
			backdrop.Dock(Dock.Fill);
			_root.AddChild(backdrop);

			// Insets the label 16 px on each side: 420 - 32 = 388 px wide.
			_status = new Gum.Forms.Controls.Label { Width = Width - 32, X = 16, Y = 16 };
			_retry = new Gum.Forms.Controls.Button { Width = 180, Text = "Retry", X = 16, Y = 110 };
			// X = 420 - 180 - 16 = 224, so the right edge of Sign out sits 16 px from the box
			// edge, mirroring Retry on the left.
			_signOut = new Gum.Forms.Controls.Button { Width = 180, Text = "Sign out", X = Width - 180 - 16, Y = 110 };

			_root.AddChild(_status);
			_root.AddChild(_retry);
			_root.AddChild(_signOut);

			_retry.Click += (_, _) => RetryRequested?.Invoke();
			_signOut.Click += (_, _) => SignOutRequested?.Invoke();
		}

		public void Show(string status, bool showActions)
		{
			_status.Text = status;
			_retry.IsVisible = showActions;
			_signOut.IsVisible = showActions;
			// Shrink the box when there are no buttons to show.
			_root.Height = showActions
				? 190
				: 100;
			if (!_attached)
			{
				_root.AddToRoot();
				_attached = true;
			}
		}

		public void Hide()
		{
			if (_attached)
			{
				_root.RemoveFromRoot();
				_attached = false;
			}
		}
	}
}
