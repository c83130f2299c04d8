/*
 * Builds a full-screen Gum form for logging in or creating an account, checks the inputs locally
 * and raises LoginSubmitted or SignupSubmitted only when they pass. One instance switches between
 * the two modes: ApplyMode changes the texts and which fields are visible, then Relayout stacks
 * the column again with fixed pixel steps. Show and Hide add and remove the panel at most once
 * each, tracked by _attached. SetBusy disables the inputs while the caller's request runs, and the
 * submit and toggle handlers ignore clicks during that time. The update banner sits on its own
 * fixed rows and is driven by SetUpdate.
 */
using System;
using System.Text.RegularExpressions;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;

namespace GClient.UI
{
	/// <summary>The in-game login / create-account screen, as a Gum form.</summary>
	public sealed class LoginScreen
	{
		/// <summary>
		/// Every control in the column uses this width in pixels.
		/// </summary>
		const int ColumnWidth = 320;
		readonly Gum.Forms.Controls.Panel _root;
		readonly Gum.Forms.Controls.Label _title;
		readonly Gum.Forms.Controls.TextBox _email;
		readonly Gum.Forms.Controls.TextBox _accountName;
		readonly Gum.Forms.Controls.PasswordBox _password;
		readonly Gum.Forms.Controls.CheckBox _rememberMe;
		readonly Gum.Forms.Controls.Button _submit;
		readonly Gum.Forms.Controls.Button _toggleMode;
		readonly Gum.Forms.Controls.Label _status;
		readonly Gum.Forms.Controls.Label _updateLabel;
		readonly Gum.Forms.Controls.Button _updateButton;
		/// <summary>
		/// Decides which fields show and which event Submit raises.
		/// </summary>
		bool _signupMode;
		/// <summary>
		/// While true, Submit and the mode toggle do nothing.
		/// </summary>
		bool _busy;
		/// <summary>
		/// Records whether _root is in Gum's root, so AddToRoot and RemoveFromRoot each run once
		/// per change.
		/// </summary>
		bool _attached;

		/// <summary>
		/// Anchored at both ends, so the whole name must match: "ab" fails on length, "ab-c" fails
		/// on the dash, "abc_1" passes.
		/// </summary>
		static readonly Regex AccountNameRegex =
			new(@"^[A-Za-z0-9_]{3,20}$");

		/// <summary>(email, password, rememberMe).</summary>
		public event Action<string, string, bool> LoginSubmitted;
		/// <summary>(email, accountName, password, rememberMe).</summary>
		public event Action<string, string, string, bool> SignupSubmitted;
		public event Action UpdateRequested;

		public LoginScreen()
		{
			_root = new Gum.Forms.Controls.Panel { Name = "loginRoot" };
			_root.Dock(Dock.Fill);

			var backdrop = new RectangleRuntime(true)
			{
				IsFilled = true,
				FillColor = new Color(24, 28, 38)
			};
			backdrop.Dock(Dock.Fill);
			_root.AddChild(backdrop);

			_title = new Gum.Forms.Controls.Label { Width = ColumnWidth };
			if (_title.TextComponent is TextRuntime titleText)
			{
				// Doubles the title's text size; the other labels keep the default scale.
				titleText.FontScale = 2f;
			}

			_email = new Gum.Forms.Controls.TextBox { Width = ColumnWidth, Placeholder = "Email" };
			_accountName = new Gum.Forms.Controls.TextBox
			{
				Width = ColumnWidth, Placeholder = "Account name (3-20: A-Z, 0-9, _)"
			};
			_password = new Gum.Forms.Controls.PasswordBox { Width = ColumnWidth, Placeholder = "Password" };
			_rememberMe = new Gum.Forms.Controls.CheckBox { Width = ColumnWidth, Text = "Remember me" };
			_submit = new Gum.Forms.Controls.Button { Width = ColumnWidth };
			_toggleMode = new Gum.Forms.Controls.Button { Width = ColumnWidth };
			_status = new Gum.Forms.Controls.Label { Width = ColumnWidth };
			if (_status.TextComponent is TextRuntime statusText)
			{
				statusText.Color = new Color(235, 120, 110);
			}

			// Update banner and button, hidden until SetUpdate shows them.
			_updateLabel = new Gum.Forms.Controls.Label { Width = ColumnWidth, Y = 40, IsVisible = false };
			if (_updateLabel.TextComponent is TextRuntime updateText)
			{
				updateText.Color = new Color(240, 200, 110);
			}

			_updateButton = new Gum.Forms.Controls.Button
			{
				Width = ColumnWidth, Y = 100, Text = "Update now", IsVisible = false
			};
			// Raised with no arguments; the screen does not change its own state on this click.
			_updateButton.Click += (_, _) => UpdateRequested?.Invoke();

			_root.AddChild(_title);
			_root.AddChild(_email);
			_root.AddChild(_accountName);
			_root.AddChild(_password);
			_root.AddChild(_rememberMe);
			_root.AddChild(_submit);
			_root.AddChild(_status);
			_root.AddChild(_toggleMode);
			_root.AddChild(_updateLabel);
			_root.AddChild(_updateButton);

			foreach (var element in new Gum.Forms.Controls.FrameworkElement[]
				{ _title, _email, _accountName, _password, _rememberMe,
					_submit, _status, _toggleMode, _updateLabel, _updateButton })
			{
				element.Anchor(Anchor.Top);
			}

			// Anchoring resets Y, and Relayout places only the form column, so the banner rows are set again here.
			_updateLabel.Y = 40;
			_updateButton.Y = 100;

			_submit.Click += (_, _) => Submit();
			_toggleMode.Click += (_, _) =>
			{
				if (_busy)
				{
					return;
				}

				_signupMode = !_signupMode;
				_status.Text = "";
				ApplyMode();
			};

			// Sets the log-in mode texts and Y positions before the form is first shown.
			ApplyMode();
		}

		/// <summary>
		/// IsChecked is nullable, and only true counts, so null reads as false.
		/// </summary>
		public bool RememberMe => _rememberMe.IsChecked == true;

		public void Show(string prefillEmail = "", string status = "")
		{
			// Fills the email only when the box is empty, so text the user already typed survives
			// another Show.
			if (prefillEmail.Length > 0 && string.IsNullOrEmpty(_email.Text))
			{
				_email.Text = prefillEmail;
			}

			_status.Text = status;
			// Re-enables the inputs; with an empty status, SetBusy does not overwrite the message
			// set just above.
			SetBusy(false);
			if (!_attached)
			{
				_root.AddToRoot();
				_attached = true;
			}

			// Runs only when the variable is exactly "1".
			if (Environment.GetEnvironmentVariable("GCLIENT_DEBUG_UI") == "1")
			{
				// Debug output: where each input landed on screen.
				foreach (var (name, control) in new (string, Gum.Forms.Controls.FrameworkElement)[]
					{
						("email", _email),
						("account", _accountName),
						("password", _password),
						("remember", _rememberMe),
						("submit", _submit),
						("toggle", _toggleMode),
					})
				{
					Console.WriteLine($"[ui] {name}: x={control.AbsoluteLeft} y={control.AbsoluteTop} "
						+ $"w={control.ActualWidth} h={control.ActualHeight}");
				}
			}
		}

		public void Hide()
		{
			// Takes focus off the text boxes before the panel leaves the root.
			_email.IsFocused = false;
			_accountName.IsFocused = false;
			_password.IsFocused = false;
			if (_attached)
			{
				_root.RemoveFromRoot();
				_attached = false;
			}
		}

		public void SetStatus(string message)
		{
			_status.Text = message;
		}

		/// <summary>Disables the form during a request so double-submits can't race each other.</summary>
		public void SetBusy(bool busy, string status = "")
		{
			_busy = busy;
			// When busy, the status is always replaced, and an empty string clears an old error;
			// when not busy, an empty status keeps the current text.
			if (status.Length > 0 || busy)
			{
				_status.Text = status;
			}

			_email.IsEnabled = !busy;
			_accountName.IsEnabled = !busy;
			_password.IsEnabled = !busy;
			_rememberMe.IsEnabled = !busy;
			_submit.IsEnabled = !busy;
			_toggleMode.IsEnabled = !busy;
		}

		/// <summary>
		/// Shows or hides an update banner in the login form: <paramref name="text"/> is the banner
		/// line (<c>null</c> hides the banner entirely), <paramref name="buttonVisible"/> shows the
		/// button, and <paramref name="buttonEnabled"/> can disable it while a download/install is running.
		/// </summary>
		public void SetUpdate(string text, bool buttonVisible = false, bool buttonEnabled = true,
			string buttonText = "Update now")
		{
			// Null hides both the label and the button, while an empty string still shows an empty
			// banner.
			_updateLabel.IsVisible = text != null;
			_updateLabel.Text = text ?? "";
			_updateButton.IsVisible = text != null && buttonVisible;
			// Enabled state and text are set even while the button is hidden, so they apply the
			// next time it shows.
			_updateButton.IsEnabled = buttonEnabled;
			_updateButton.Text = buttonText;
		}

		public void SetRememberMe(bool remember)
		{
			_rememberMe.IsChecked = remember;
		}

		void ApplyMode()
		{
			_title.Text = _signupMode ? "Create account" : "Log in";
			_submit.Text = _signupMode ? "Create account" : "Log in";
			_toggleMode.Text = _signupMode ? "Back to log in" : "Create an account";
			_accountName.IsVisible = _signupMode;
			_rememberMe.IsVisible = !_signupMode;
			Relayout();
		}

		/// <summary>Stacks the visible controls downward from a fixed title row.</summary>
		void Relayout()
		{
			// In log-in mode this gives title 180, email 250, password 302, remember 354, submit
			// 398, status 464, toggle 524; in sign-up mode, account 302, password 354, submit 406,
			// status 472, toggle 532. A hidden control keeps its old Y.
			float y = 180;
			_title.Y = y;
			y += 70;
			_email.Y = y;
			y += 52;
			if (_signupMode)
			{
				_accountName.Y = y;
				y += 52;
			}

			_password.Y = y;
			y += 52;
			if (!_signupMode)
			{
				_rememberMe.Y = y;
				y += 44;
			}

			_submit.Y = y;
			y += 66;
			_status.Y = y;
			y += 60;
			_toggleMode.Y = y;
		}

		void Submit()
		{
			if (_busy)
			{
				return;
			}

			// Email and account name are trimmed and turned from null into empty; the password is
			// taken as typed.
			string email = _email.Text?.Trim() ?? "";
			string accountName = _accountName.Text?.Trim() ?? "";
			string password = _password.Password ?? "";
			bool remember = _rememberMe.IsChecked == true;

			string? error = null;
			// Checks run in order and only the first failure is shown; the email test asks only
			// for a non-empty string containing '@'.
			if (email.Length == 0 || !email.Contains('@'))
			{
				error = "Enter a valid email address.";
			}
			else if (_signupMode && !AccountNameRegex.IsMatch(accountName))
			{
				error = "Account name must be 3-20 characters: letters, digits, underscore.";
			}
			else if ((_signupMode && (password.Length < 8 || password.Length > 128))
			         || (!_signupMode && password.Length == 0))
			{
				error = _signupMode ? "Password must be 8-128 characters." : "Enter your password.";
			}

			if (error != null)
			{
				_status.Text = error;
				return;
			}

			// Clears any earlier error before raising the event for the current mode.
			_status.Text = "";
			if (_signupMode)
			{
				SignupSubmitted?.Invoke(email, accountName, password, remember);
			}
			else
			{
				LoginSubmitted?.Invoke(email, password, remember);
			}
		}
	}
}
