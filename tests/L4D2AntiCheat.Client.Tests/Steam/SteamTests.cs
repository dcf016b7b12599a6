/*
 * Tests finding the game across Steam library folders, reading logged-in accounts from
 * loginusers.vdf, and choosing an account from typed answers, all against a temp folder standing
 * in for the Steam root.
 */
using L4D2AntiCheat.Client.GameInstall;
using L4D2AntiCheat.Client.Localization;
using L4D2AntiCheat.Client.Steam;
using L4D2AntiCheat.Client.Steam.Models;

namespace L4D2AntiCheat.Client.Tests.Steam;

public sealed class SteamTests : IDisposable
{
    private readonly TempInstall _steam = new();

    public void Dispose() => _steam.Dispose();

    [Fact]
    public void FindInstallRoot_TakesTheLibraryThatHoldsTheGame()
    {
        var second = Path.Combine(_steam.Root, "Second Library");
        // Backslashes are doubled because VDF strings escape them. The first library lists only
        // app 220, and the second gives only a path.
        _steam.Write("steamapps/libraryfolders.vdf", $$"""
            "libraryfolders"
            {
                "0" { "path" "{{_steam.Root.Replace("\\", "\\\\")}}" "apps" { "220" "1" } }
                "1"
                {
                    "path"  "{{second.Replace("\\", "\\\\")}}"
                }
            }
            """);
        // No library has the manifest for app 550 yet, so the search fails.
        Assert.Throws<DirectoryNotFoundException>(() => L4D2InstallLocator.FindInstallRoot(_steam.Root));

        // This manifest file makes the second library the one that holds the game, and the install
        // root sits under its steamapps/common folder.
        _steam.Write("Second Library/steamapps/appmanifest_550.acf", "\"AppState\" { }");

        Assert.Equal(Path.Combine(second, "steamapps", "common", "Left 4 Dead 2"), L4D2InstallLocator.FindInstallRoot(_steam.Root));
    }

    [Fact]
    public void ReadAccounts_ListsLoginUsersOrNothingWithoutTheFile()
    {
        // A missing loginusers.vdf gives an empty list, not an error.
        Assert.Empty(SteamAccountRepository.ReadAccounts(_steam.Root));
        _steam.Write("config/loginusers.vdf", """
            "users"
            {
                "76561197960265729" { "AccountName" "alice" "PersonaName" "Alice \"A\"" "MostRecent" "0" }
                "76561197960265730" { "AccountName" "bob" "PersonaName" "Bob" "mostrecent" "1" }
            }
            """);

        // The escaped quote in a persona name comes back unescaped. "mostrecent" in lower case
        // still sets the flag, so the key is matched without regard to case.
        Assert.Equal([new("76561197960265729", "alice", "Alice \"A\"", false), new SteamAccount("76561197960265730", "bob", "Bob", true)],
            SteamAccountRepository.ReadAccounts(_steam.Root));
    }

    /// <summary>
    /// An empty line picks the most recent account, bob. "3" is out of range and "x" is not a
    /// number, each is refused, and then "1" picks alice.
    /// </summary>
    [Theory]
    [InlineData("\n", "bob", 0)]
    [InlineData("1\n", "alice", 0)]
    [InlineData("3\nx\n1\n", "alice", 2)]
    public void SelectAccount_TakesEnterOrAListedNumber(string answers, string expected, int refusals)
    {
        var output = new StringWriter();
        var selector = new SteamAccountSelector(new Translator(), new StringReader(answers), output);

        var account = selector.SelectAccount([new("1", "alice", "Alice", false), new("2", "bob", "Bob", true)]);

        Assert.Equal(expected, account.AccountName);
        Assert.Contains("2. Bob (bob) (most recent)", output.ToString());
        // Splitting the output on the translated refusal message gives one more piece than the
        // number of refusals printed.
        Assert.Equal(refusals, output.ToString().Split(new Translator().T("InvalidAccountNumber")).Length - 1);
    }
}
