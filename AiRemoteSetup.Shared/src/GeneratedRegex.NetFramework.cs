#if NETFRAMEWORK
using System.Text.RegularExpressions;

namespace AiRemoteSetup.Shared;

// .NET Framework has no regex source generator, so [GeneratedRegex] gets an attribute to name and
// SlugRegex() gets its body here, with the same pattern.
[AttributeUsage(AttributeTargets.Method)]
internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
{
    public string Pattern { get; } = pattern;
}

public static partial class RemoteControlAutostart
{
    private static readonly Regex Slug = new("[^a-zA-Z0-9]+");

    private static partial Regex SlugRegex() => Slug;
}
#endif
