/*
 * Runs a self-test of pack analysis and import against synthetic zip fixtures in a new, empty
 * directory. Run returns 3 without changes if the path is a file or a non-empty directory.
 * Otherwise it creates test-game\Songs and builds a table of named test actions, which
 * PackLicenseTests.Add may extend. Every test runs even if others fail, and test-results.json
 * records a pass flag and message for each. The exit code is 0 when all pass, 1 when any fail, and
 * 2 when setup or writing the results throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

namespace SimFileLoader {
internal static class SelfTest {
    private static void ExpectRejected(Action action) {
        // InvalidDataException does not derive from IOException, so both are caught. Any other
        // exception escapes and fails the test with its own message.
        bool rejected = false; try { action(); } catch (InvalidDataException) { rejected = true; } catch (IOException) { rejected = true; }
        if (!rejected) throw new Exception("Unsafe or conflicting pack was accepted.");
    }

    private static string Fixture(string root, string name, params string[] entries) {
        var path = Path.Combine(root, name + ".zip");
        // FileMode.CreateNew throws if the file exists, so each fixture name must be unique within
        // a run. Each entry's content is the same short text.
        using (var file = new FileStream(path, FileMode.CreateNew)) using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            foreach (var entry in entries) using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("synthetic test data");
        return path;
    }

    public static int Run(string root) {
        try {
            root = Path.GetFullPath(root);
            // && binds tighter than ||, so this means: an existing file, or an existing directory
            // that has entries.
            if (File.Exists(root) || Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) return 3;
            Directory.CreateDirectory(root); var game = Path.Combine(root, "test-game"); Directory.CreateDirectory(Path.Combine(game, "Songs"));
            // long_staging_path builds a game folder of 'g' characters so its path is 176
            // characters whenever root is shorter than 175. With the suffix \Songs\Long\Track\
            // plus a 39-character file name, the final path is 233 characters, and the import must
            // succeed. too_long_final_path uses a 243-character file name, which must be rejected.
            // The symlink test writes 0xA1FF0000 into the first entry's attributes, which
            // PackArchive flags as a link. staging_clean passes only if no .simfile-import-*
            // folder is left under Songs.
            var tests = new Dictionary<string, Action> {
                { "valid_import", () => { var result = PackImporter.Install(Fixture(root, "valid", "Songs/Good/Track/steps.sm", "Songs/Good/Track/music.ogg"), game); if (result.Tracks != 1 || !File.Exists(Path.Combine(game, "Songs", "Good", "Track", "steps.sm"))) throw new Exception("Import output missing."); } },
                { "long_staging_path", () => { var shortGame = Path.Combine(root, new string('g', Math.Max(1, 175 - root.Length))); Directory.CreateDirectory(Path.Combine(shortGame, "Songs")); var song = "Long/Track/" + new string('c', 36) + ".sm"; PackImporter.Install(Fixture(root, "long-staging", song, "Long/Track/music.ogg"), shortGame); if (!File.Exists(Path.Combine(shortGame, "Songs", song))) throw new Exception("Long staging failed."); } },
                { "too_long_final_path", () => { var path = Fixture(root, "too-long", "G/T/" + new string('a', 240) + ".sm", "G/T/a.ogg"); ExpectRejected(() => PackImporter.Install(path, game)); } },
                { "no_overwrite", () => { var path = Fixture(root, "existing", "Existing/Track/steps.sm", "Existing/Track/music.ogg"); Directory.CreateDirectory(Path.Combine(game, "Songs", "Existing")); ExpectRejected(() => PackImporter.Install(path, game)); } },
                { "traversal", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "traversal", "../Escape/steps.sm", "Bad/Track/music.ogg"))) },
                { "absolute_path", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "absolute", "/Bad/Track/steps.sm", "Bad/Track/music.ogg"))) },
                { "executable", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "executable", "Bad/Track/steps.sm", "Bad/Track/music.ogg", "Bad/Track/file.exe"))) },
                { "ads", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "ads", "Bad/Track/steps.sm", "Bad/Track/music.ogg:payload"))) },
                { "case_collision", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "case", "Bad/Track/steps.sm", "Bad/Track/STEPS.SM", "Bad/Track/music.ogg"))) },
                { "missing_chart", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "missing", "Bad/Track/music.ogg"))) },
                { "reserved_name", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "reserved", "Bad/CON/steps.sm", "Bad/CON/music.ogg"))) },
                { "multiple_groups", () => { if (PackImporter.Analyze(Fixture(root, "groups", "One/Track/steps.sm", "One/Track/music.ogg", "Two/Track/steps.sm", "Two/Track/music.ogg")).Groups.Count != 2) throw new Exception("Two groups not recognized."); } },
                { "symlink", () => { var path = Fixture(root, "symlink", "Bad/Track/steps.sm", "Bad/Track/music.ogg"); using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) zip.Entries.First().ExternalAttributes = unchecked((int)0xA1FF0000); ExpectRejected(() => PackImporter.Analyze(path)); } },
                { "file_directory_collision", () => ExpectRejected(() => PackImporter.Analyze(Fixture(root, "file-dir", "Bad/Track/steps.sm", "Bad/Track/music.ogg", "Bad/Track/music.ogg/extra.txt"))) },
                { "staging_clean", () => { if (Directory.GetDirectories(Path.Combine(game, "Songs"), ".simfile-import-*").Length != 0) throw new Exception("Staging remains."); } }
            };
            PackLicenseTests.Add(root, game, tests);
            var results = new List<object>(); int passed = 0;
            // Only a test that returns without throwing counts as passed.
            foreach (var test in tests) try { test.Value(); results.Add(new { name = test.Key, passed = true, message = "" }); passed++; }
                                        catch (Exception ex) { results.Add(new { name = test.Key, passed = false, message = ex.Message }); }
            // The two flags in the JSON are fixed values, not measured ones.
            var json = new JavaScriptSerializer().Serialize(new { completed = passed, total = tests.Count, includes_destructive_import = true, runs_app_launch = false, results = results });
            // UTF8Encoding(false) writes the JSON without a byte order mark.
            File.WriteAllText(Path.Combine(root, "test-results.json"), json, new System.Text.UTF8Encoding(false));
            return passed == tests.Count ? 0 : 1;
        } catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
    }
}
}
