/*
 * Runs the built CookieCleaner program end to end against a temporary tree of fake browser
 * profiles, then checks its exit code, console text, cookie databases and cache folders. The
 * constructor builds the tree with a shell script. Run starts the program through dotnet with
 * XDG_DATA_HOME and XDG_CONFIG_HOME pointed into the tree. Hosts reads the remaining cookie hosts
 * back, and Dispose deletes the tree after each test.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Xunit;

// Every run closes processes named chrome, msedge and firefox, so the tests stay in one class
// and never run in parallel.
public class CleanerTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("cookiecleaner-").FullName;
    string Local => Path.Combine(root, "Local");
    string Roaming => Path.Combine(root, "Roaming");
    string ChromeUserData => Path.Combine(Local, "Google", "Chrome", "User Data");
    string ChromeDb => Path.Combine(ChromeUserData, "Default", "Network", "Cookies");
    string EdgeDb => Path.Combine(Local, "Microsoft", "Edge", "User Data", "Profile 1", "Cookies");
    string FirefoxDb => Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles", "abcd.default-release", "cookies.sqlite");

    public CleanerTests()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var lay = Process.Start("bash", new[] { Path.Combine(dir, "stubs", "browser-profiles.sh"), root })!;
        lay.WaitForExit();
        // A nonzero script exit fails the test here, before the program ever runs.
        Assert.Equal(0, lay.ExitCode);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CookieCleaner.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_DATA_HOME"] = Local;
        start.Environment["XDG_CONFIG_HOME"] = Roaming;
        using var p = Process.Start(start)!;
        // Closing input at once means any read from the console gets end of stream instead of
        // blocking the test.
        p.StandardInput.Close();
        // Output is drained before waiting for exit, so a full pipe cannot stall the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    static List<string> Hosts(string db)
    {
        // A .sqlite extension marks a Firefox store, which keeps hosts in moz_cookies.host; others
        // use cookies.host_key.
        bool firefox = db.EndsWith(".sqlite");
        // Pooling is off so the file is really released before the next run or the recursive
        // delete.
        using var conn = new SqliteConnection($"Data Source={db};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = firefox ? "SELECT host FROM moz_cookies ORDER BY host" : "SELECT host_key FROM cookies ORDER BY host_key";
        using var reader = cmd.ExecuteReader();
        var hosts = new List<string>();
        while (reader.Read()) hosts.Add(reader.GetString(0));
        return hosts;
    }

    /// <summary>
    /// These are sorted to match the ORDER BY in Hosts. notexample.hu shows that a host merely
    /// ending in the same text must survive.
    /// </summary>
    static readonly string[] Survivors = { "ingatlanbazar.hu", "notexample.hu", "other.com" };

    [Fact]
    public void CleansDomainCookiesAndCachesOfEveryProfile()
    {
        var (code, output) = Run("example.hu");

        Assert.Equal(0, code);
        foreach (var db in new[] { ChromeDb, EdgeDb, FirefoxDb })
            Assert.Equal(Survivors, Hosts(db));
        string chrome = Path.Combine(ChromeUserData, "Default");
        foreach (var cache in new[] { "Cache", "Code Cache", Path.Combine("Service Worker", "CacheStorage") })
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(chrome, cache)));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Local, "Mozilla", "Firefox", "Profiles", "abcd.default-release", "cache2")));
        // The System Profile cache keeps its one file, so that folder is left alone.
        Assert.Single(Directory.GetFiles(Path.Combine(ChromeUserData, "System Profile", "Cache")));
        Assert.Contains("Kesz. 15 cookie torolve (4 profilban), 10 cache mappa uritve.", output);
    }

    [Theory]
    [InlineData(null, "ingatlanbazar.hu")]
    [InlineData(" .WWW.Example.HU", "example.hu")]
    public void NormalizesTheTargetDomain(string arg, string domain)
    {
        var (code, output) = arg == null ? Run() : Run(arg);

        Assert.Equal(0, code);
        // The trailing newline pins the whole domain, so a longer name that starts the same would
        // not match.
        Assert.Contains("Cel domain: " + domain + "\n", output);
        Assert.DoesNotContain(domain, Hosts(FirefoxDb));
    }

    [Theory]
    [InlineData("localhost")]
    [InlineData("")]
    public void RejectsANameWithoutADot(string arg)
    {
        var (code, output) = Run(arg);

        Assert.Equal(1, code);
        Assert.Contains("HIBA", output);
        // All six Chrome rows remain, so a rejected name deletes nothing.
        Assert.Equal(6, Hosts(ChromeDb).Count);
    }

    [Fact]
    public void ClosesRunningBrowsersFirst()
    {
        string chrome = Path.Combine(root, "chrome");
        // A copy of sleep named chrome is what the cleaner's close-by-name step should find.
        File.Copy("/bin/sleep", chrome);
        using var browser = Process.Start(chrome, "60");

        var (_, output) = Run("example.hu");

        // The fake browser must be gone within one second of the run finishing.
        Assert.True(browser.WaitForExit(1000));
        Assert.Contains("Bongeszok bezarva", output);
    }

    [Fact]
    public void ReportsAFailingDatabaseAndCleansTheRest()
    {
        string broken = Path.Combine(ChromeUserData, "Profile 3");
        Directory.CreateDirectory(broken);
        // An empty Cookies file in an extra profile makes that one database fail. The exit code
        // stays 0 and the other profiles are still cleaned.
        File.WriteAllBytes(Path.Combine(broken, "Cookies"), Array.Empty<byte>());

        var (code, output) = Run("example.hu");

        Assert.Equal(0, code);
        Assert.Contains("! Nem sikerult: Profile 3", output);
        Assert.Equal(Survivors, Hosts(EdgeDb));
        Assert.Equal(Survivors, Hosts(FirefoxDb));
    }
}
