/*
 * Takes a target domain from the first argument (default "ingatlanbazar.hu"), force-closes Chrome,
 * Edge and Firefox, then deletes that domain's cookie rows and empties cache folders in every
 * profile it finds. Main drives everything and keeps three running counters. It uses
 * DeleteChromiumCookies or DeleteFirefoxCookies, both thin wrappers over DeleteCookies, and
 * ClearFolder for caches. CloseBrowsers must run before any database is opened so the SQLite and
 * cache files are not held open. Returns 1 for an invalid domain and 0 otherwise, pausing for a
 * key either way.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;

/// <summary>
/// Bezárja a böngészőket, majd a Chrome/Edge/Firefox profilokból
/// törli a megadott domain (és almezőinek) süti-rekordjait, valamint
/// üríti a gyorsítótár mappákat.
/// 
/// Használat:
///   CookieCleaner.exe                  -> ingatlanbazar.hu
///   CookieCleaner.exe example.hu        -> example.hu
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        var domain = (args.Length > 0 ? args[0] : "ingatlanbazar.hu")
            .Trim().TrimStart('.').ToLowerInvariant();

        // "www." prefix levágása, hogy a host_key-ek pontosan illeszkedjenek
        if (domain.StartsWith("www.")) domain = domain[4..];

        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine("======================================================");
        Console.WriteLine("  Cookie- es cache-tisztito");
        Console.WriteLine("  Cel domain: " + domain);
        Console.WriteLine("======================================================");
        Console.WriteLine();

        if (string.IsNullOrWhiteSpace(domain) || !domain.Contains('.'))
        {
            Console.WriteLine("HIBA: ervenytelen domain. Pelda: CookieCleaner.exe example.hu");
            Pause();
            return 1;
        }

        CloseBrowsers();

        // These totals are shared by the Chromium and Firefox passes and reported together in the
        // final summary.
        int totalCookies = 0, profilesWithCookies = 0, cacheFolders = 0;

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // ---------------------------------------------------------------
        // CHROMIUM alapú böngészők (Chrome, Edge)
        // ---------------------------------------------------------------
        (string Name, string UserData)[] browsers =
        {
            ("Google Chrome", Path.Combine(local, "Google", "Chrome", "User Data")),
            ("Microsoft Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")),
        };

        foreach (var b in browsers)
        {
            if (!Directory.Exists(b.UserData)) continue;
            Console.WriteLine("[" + b.Name + "]");

            // ProfileDirs yields only subfolders that contain a cookie database, so profile
            // folders without one are skipped entirely, including their caches.
            foreach (string profile in ProfileDirs(b.UserData))
            {
                string profileName = Path.GetFileName(profile);

                // Süti-adatbázis: újabb és régebbi helye
                string[] cookieDbs =
                {
                    Path.Combine(profile, "Network", "Cookies"),
                    Path.Combine(profile, "Cookies"),
                };

                // The snapshot lets the check after the loop tell whether this profile added
                // anything, whichever of the two databases the rows came from.
                int before = totalCookies;
                foreach (var db in cookieDbs)
                {
                    if (!File.Exists(db)) continue;

                    int n = DeleteChromiumCookies(db, domain);
                    if (n > 0)
                    {
                        Console.WriteLine($"  - {profileName}: {n} cookie torolve");
                        totalCookies += n;
                    }
                }
                // A profile holding both the newer and the older database is counted once.
                if (totalCookies > before) profilesWithCookies++;

                // Cache mappák ürítése (ha léteznek)
                string[] cachePaths = { "Cache", "Code Cache", Path.Combine("Service Worker", "CacheStorage") };
                foreach (var c in cachePaths)
                {
                    // cacheFolders counts folders in which at least one entry was actually
                    // deleted, not folders that merely exist.
                    if (ClearFolder(Path.Combine(profile, c))) cacheFolders++;
                }
            }
            Console.WriteLine();
        }

        // ---------------------------------------------------------------
        // FIREFOX
        // ---------------------------------------------------------------
        string ffPath = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");

        // Firefox keeps profiles under roaming AppData but its cache2 under local AppData, matched
        // by the same profile folder name.
        string ffCachePath = Path.Combine(local, "Mozilla", "Firefox", "Profiles");

        if (Directory.Exists(ffPath))
        {
            Console.WriteLine("[Mozilla Firefox]");
            foreach (string profile in Directory.GetDirectories(ffPath))
            {
                string profileName = Path.GetFileName(profile);

                string db = Path.Combine(profile, "cookies.sqlite");
                if (File.Exists(db))
                {
                    int n = DeleteFirefoxCookies(db, domain);
                    if (n > 0)
                    {
                        Console.WriteLine($"  - {profileName}: {n} cookie torolve");
                        totalCookies += n;
                        // Firefox has a single cookie database per profile, so the profile is
                        // counted directly on any deletion.
                        profilesWithCookies++;
                    }
                }

                // Firefox cache: local AppData\..\cache2
                string ffCache = Path.Combine(ffCachePath, profileName, "cache2");
                if (ClearFolder(ffCache)) cacheFolders++;
            }
            Console.WriteLine();
        }

        // ---------------------------------------------------------------
        // ÖSSZEFOGLALÓ
        // ---------------------------------------------------------------
        Console.WriteLine("------------------------------------------------------");
        Console.WriteLine($"Kesz. {totalCookies} cookie torolve ({profilesWithCookies} profilban), {cacheFolders} cache mappa uritve.");
        Console.WriteLine("Inditsd ujra a bongeszot es probalj belepni.");
        Console.WriteLine("------------------------------------------------------");
        Pause();
        return 0;
    }

    /// <summary>
    /// Megkeresi a Chromium User Data-ban lévő profilokat (Default, Profile 1, ...)
    /// </summary>
    static IEnumerable<string> ProfileDirs(string userData)
    {
        // Enumerates only direct children of User Data; a missing or unreadable folder would throw
        // here, outside any try block.
        foreach (string dir in Directory.GetDirectories(userData))
        {
            // Csak azokat tekintjük profilnak, amelyekben van süti-adatbázis
            if (File.Exists(Path.Combine(dir, "Network", "Cookies"))
                || File.Exists(Path.Combine(dir, "Cookies")))
            {
                yield return dir;
            }
        }
    }

    /// <summary>
    /// Törli a Chromium süti-táblából a domain (és almezőinek) rekordjait
    /// </summary>
    static int DeleteChromiumCookies(string dbPath, string domain)
    {
        return DeleteCookies(dbPath, "cookies", "host_key", domain);
    }

    /// <summary>
    /// Törli a Firefox süti-táblából (moz_cookies) a domain rekordjait
    /// </summary>
    static int DeleteFirefoxCookies(string dbPath, string domain)
    {
        return DeleteCookies(dbPath, "moz_cookies", "host", domain);
    }

    /// <summary>
    /// SQLite törlés (ReadWrite mód, connection pooling nélkül)
    /// </summary>
    static int DeleteCookies(string dbPath, string table, string hostColumn, string domain)
    {
        try
        {
            // ReadWrite without Create makes Open fail on a missing file instead of creating an
            // empty database. Disabling pooling lets the file handle close when the connection is
            // disposed.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };

            using var conn = new SqliteConnection(builder.ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                $"DELETE FROM {table} WHERE {hostColumn} = $d " +
                $"OR {hostColumn} = '.' || $d " +
                $"OR {hostColumn} LIKE '%.' || $d;";

            cmd.Parameters.AddWithValue("$d", domain);
            // The returned value is the number of rows deleted, and it feeds the per-profile and
            // total counts.
            return cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Any failure, such as a locked or missing table, is reported using the name of the
            // database's containing folder. The method then counts as zero deletions so the run
            // continues.
            Console.WriteLine($"  ! Nem sikerult: {Path.GetFileName(Path.GetDirectoryName(dbPath))} ({ex.Message})");
            return 0;
        }
    }

    /// <summary>
    /// Üríti egy mappa tartalmát (a böngésző ilyenkor fog újat létrehozni)
    /// </summary>
    static bool ClearFolder(string path)
    {
        // The folder itself is kept; only its contents are removed.
        if (!Directory.Exists(path)) return false;

        bool any = false;
        try
        {
            foreach (string file in Directory.GetFiles(path))
            {
                // Each deletion is attempted separately, so one file still in use does not stop
                // the rest. The flag becomes true after the first success.
                try { File.Delete(file); any = true; }
                catch { /* használatban lévő fájl — kihagyjuk */ }
            }

            // Almappák (pl. Cache\index-dir)
            foreach (string dir in Directory.GetDirectories(path))
            {
                try { Directory.Delete(dir, recursive: true); any = true; }
                catch { }
            }
        }
        catch { }

        return any;
    }

    static void CloseBrowsers()
    {
        string[] names = { "chrome", "msedge", "firefox" };
        bool any = false;

        foreach (string name in names)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    // Killing the whole process tree also ends child processes. The wait is capped
                    // at 5000 ms per process, and any process that has already exited falls into
                    // the catch.
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                    any = true;
                }
                catch { /* már nem fut */ }
                finally { p.Dispose(); }
            }
        }

        // The extra 1500 ms pause happens only when at least one process was killed, giving
        // Windows time to release file locks.
        if (any)
        {
            Console.WriteLine("Bongeszok bezarva. Varakozas a fajlok felszabadulasara...");
            Thread.Sleep(1500);
            Console.WriteLine();
        }
    }

    static void Pause()
    {
        Console.WriteLine();
        Console.WriteLine("Nyomj egy billentyut a bezarashoz...");
        // ReadKey throws when console input is redirected, so the exception is swallowed to let
        // the program exit normally.
        try { Console.ReadKey(true); } catch { }
    }
}
