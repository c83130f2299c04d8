using System.Text;

namespace RalmeRen.Npcs;

// A verb's script handler is "onAction" plus the verb with everything but
// [A-Za-z0-9_] dropped and its first letter uppercased, so the client and
// the server derive the same handler name from the same action text.
public static class NpcActions
{
  // "say" -> "onActionSay", "mailSomething" -> "onActionMailSomething",
  // "!9<&exit" -> "onAction9exit". "" when nothing survives the filter.
  public static string HandlerNameFor(string action)
  {
    var name = new StringBuilder(action.Length);
    foreach (var c in action)
      if (char.IsAsciiLetterOrDigit(c) || c == '_') name.Append(c);
    if (name.Length == 0) return "";

    // Only the first kept character is uppercased, and digits pass through as they are, so
    // "mailSomething" becomes "MailSomething".
    name[0] = char.ToUpperInvariant(name[0]);
    return "onAction" + name;
  }
}
