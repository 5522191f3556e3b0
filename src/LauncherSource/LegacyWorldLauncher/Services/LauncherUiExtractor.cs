using System.IO;

namespace LegacyWorldLauncher.Services;

/// <summary>
/// Writes the launcher page embedded in the assembly (wwwroot/**) to &lt;state&gt;/ui for WebView2 to show.
/// </summary>
public static class LauncherUiExtractor
{
    private const string Prefix = "wwwroot/";

    public static string ResolveWwwRoot(string stateDir)
    {
        var uiRoot = Path.Combine(stateDir, "ui");
        var assembly = typeof(LauncherUiExtractor).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)))
        {
            var target = Path.Combine(uiRoot, name[Prefix.Length..].Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = assembly.GetManifestResourceStream(name)!;
            using var output = File.Create(target);
            source.CopyTo(output);
        }

        return uiRoot;
    }
}
