using L4D2AntiCheat.Client.GameInstall.Contracts;
using L4D2AntiCheat.Client.Steam;

namespace L4D2AntiCheat.Client.GameInstall;

/// <summary>
/// Finds the game in the Steam folder or one of its library folders: the library that holds the
/// app manifest of app 550.
/// </summary>
public sealed class L4D2InstallLocator : IL4D2InstallLocator
{
    public string FindInstallRoot()
        => FindInstallRoot(SteamRegistry.GetSteamPath() ?? throw new DirectoryNotFoundException("Steam is not installed."));

    public static string FindInstallRoot(string steamPath)
    {
        var librariesFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        var folders = File.Exists(librariesFile)
            ? VdfDocument.Parse(File.ReadAllText(librariesFile)).Block("libraryfolders") ?? []
            : [];
        IEnumerable<string> libraries =
        [
            steamPath,
            .. folders.Values.OfType<Dictionary<string, object>>().Select(folder => folder.Value("path")).OfType<string>()
        ];

        return libraries.Where(library => File.Exists(Path.Combine(library, "steamapps", "appmanifest_550.acf")))
                   .Select(library => Path.Combine(library, "steamapps", "common", "Left 4 Dead 2"))
                   .FirstOrDefault()
               ?? throw new DirectoryNotFoundException("Left 4 Dead 2 is not installed in any Steam library.");
    }
}
