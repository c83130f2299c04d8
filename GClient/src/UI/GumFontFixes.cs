using System;
using Gum.Wireframe;
using RenderingLibrary.Content;
using RenderingLibrary.Graphics;
using RenderingLibrary.Graphics.Fonts;

namespace GClient.UI
{
	/// <summary>
	/// Bitmap-font workarounds for Gum:
	/// <para>- The whitespace glyphs come out of the font baker with a bad offset, so text either
	///   swallows adjacent letters or reads as one word. <see cref="Patch"/> forces sane spacing for those.</para>
	/// <para>Call <see cref="Install"/> once after fonts are loaded.</para>
	/// </summary>
	public static class GumFontFixes
	{
		/// <summary>Whitespace glyphs that render zero-size with a garbage advance.</summary>
		static readonly char[] Spaces = [' ', '\u00A0'];

		/// <summary>Marks a font as already patched (fonts can be shared between many controls).</summary>
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapFont, object?> Patched = new();

		/// <summary>Wraps Gum's in-memory font creator so every font it bakes gets patched.
		/// A build that throws skips just that style and is logged, so one bad size/style
		/// combination never takes the whole game down.</summary>
		sealed class PatchingFontCreator : IInMemoryFontCreator
		{
			readonly IInMemoryFontCreator _inner;

			/// <summary>Font signatures that already failed to build, so a broken style is
			/// attempted once, not on every text change.</summary>
			readonly System.Collections.Generic.HashSet<string> _failed = new();

			public PatchingFontCreator(IInMemoryFontCreator inner)
			{
				_inner = inner;
			}

			public BitmapFont TryCreateFont(BmfcSave bmfcSave)
			{
				// Signature taken before the call, so a broken style is tried once and not
				// re-attempted on every text change.
				string signature = $"{bmfcSave.FontName}|{bmfcSave.FontSize}|{bmfcSave.IsBold}|{bmfcSave.IsItalic}|{bmfcSave.OutlineThickness}|{bmfcSave.UseSmoothing}";
				if (_failed.Contains(signature))
				{
					return null;
				}

				BitmapFont result;
				try
				{
					result = _inner.TryCreateFont(bmfcSave);
				}
				catch (Exception ex)
				{
					_failed.Add(signature);
					Console.WriteLine($"[fonts] font '{bmfcSave.FontName}' {bmfcSave.FontSize} could not be built: {ex.Message}");
					return null;
				}

				if (result == null)
				{
					_failed.Add(signature);
				}

				// Patch ignores a null font, so a failed build still returns null to Gum.
				Patch(result);
				return result;
			}
		}

		/// <summary>
		/// Patches the default font and every font already cached, then wraps Gum's in-memory
		/// font creator so fonts baked later are patched too.
		/// </summary>
		public static void Install()
		{
			Patch(RenderingLibrary.Graphics.Text.DefaultBitmapFont);
			// Entries that are not bitmap fonts become null through the cast, and Patch ignores
			// them.
			foreach (IDisposable cached in LoaderManager.Self.CachedDisposables.Values)
			{
				Patch(cached as BitmapFont);
			}

			IInMemoryFontCreator creator = CustomSetPropertyOnRenderable.InMemoryFontCreator;
			// Checked so a second Install does not wrap the creator twice.
			if (creator != null && creator is not PatchingFontCreator)
			{
				CustomSetPropertyOnRenderable.InMemoryFontCreator = new PatchingFontCreator(creator);
			}
		}

		/// <summary>Fixes the offset of the whitespace glyphs of a font, once per font.</summary>
		public static void Patch(BitmapFont font)
		{
			BitmapCharacterInfo[] chars = font?.Characters;
			// Fonts are shared between controls, so this check keeps a font from being adjusted
			// twice.
			if (chars == null || chars.Length == 0 || Patched.TryGetValue(font, out _))
			{
				return;
			}
			// The font is marked before its glyphs are changed.
			Patched.Add(font, true);

			foreach (char c in Spaces)
			{
				if (c >= chars.Length)
				{
					continue;
				}

				BitmapCharacterInfo ch = chars[c];
				if (ch == null)
				{
					continue;
				}

				// A glyph that is just the font's shared fallback entry is left alone.
				if (c != '\0' && ch == chars[0])
				{
					continue;
				}

				// The offset is the advance minus the drawn width. For example, advance 8 with
				// pixels 1..3 gives 8 - (3 - 1) = 6.
				ch.XOffsetInPixels = ch.XAdvance - (ch.PixelRight - ch.PixelLeft);
			}
		}
	}
}
