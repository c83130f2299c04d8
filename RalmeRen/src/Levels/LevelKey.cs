namespace RalmeRen.Levels;

/// <summary>
/// Level-key qualification. A key is qualified as <c>@{instanceId}:{name}</c>;
/// an unqualified key is the bare template name.
/// </summary>
public static class LevelKey
{
    public const char Prefix = '@';
    public const char Separator = ':';

    public static string Qualify(string? instanceId, string template)
    {
        // Stripping first makes re-qualifying replace the instance instead of nesting it:
        // Qualify("b", "@a:town") gives "@b:town".
        template = Template(template);
        // A null or empty instanceId yields the bare template.
        return string.IsNullOrEmpty(instanceId) ? template : $"{Prefix}{instanceId}{Separator}{template}";
    }

    /// <summary>Splits a key into instance and template; instance is null when unqualified.</summary>
    public static void Split(string key, out string? instanceId, out string template)
    {
        if (key.Length > 0 && key[0] == Prefix)
        {
            // The first colon ends the instance id, so ids cannot contain a colon but template
            // names can.
            int colon = key.IndexOf(Separator);
            // colon > 1 demands a non-empty id. "@:town" and "@town" stay unqualified, and the
            // whole key becomes the template.
            if (colon > 1)
            {
                instanceId = key[1..colon];
                template = key[(colon + 1)..];
                return;
            }
        }
        instanceId = null;
        template = key;
    }

    /// <summary>Relative template path of a key, dropping any qualification.</summary>
    public static string Template(string key) { Split(key, out _, out var template); return template; }

    /// <summary>Instance id of a qualified key; null when unqualified.</summary>
    public static string? InstanceOf(string key) { Split(key, out string? instanceId, out _); return instanceId; }

    public static bool IsInstanced(string key) => InstanceOf(key) != null;

    /// <summary>Applies the qualification of contextKey (a player's current level key) to a bare name.</summary>
    public static string QualifyLike(string contextKey, string name) => Qualify(InstanceOf(contextKey), name);

    /// <summary>Prefix naming every level of instance id, e.g. "@a3f9c2e1:".</summary>
    public static string PrefixOf(string instanceId) => $"{Prefix}{instanceId}{Separator}";
}
