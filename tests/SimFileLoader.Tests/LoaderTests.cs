/*
 * Runs the loader against a fresh temp folder and a pack.7z read from the test binaries' folder.
 * Each test instance gets its own directory, deleted in Dispose, and Game builds a minimal
 * installation inside it. The tests cover the self-test run, pack analysis, installing chosen
 * groups without overwriting, rolling back on cancel and locating an installation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SimFileLoader.Tests
{
    public class LoaderTests : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID give each test instance its own folder, and xUnit
        /// creates one instance per test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "sfl-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string pack = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pack.7z");

        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        /// <summary>
        /// Builds the layout the finder accepts. The last test shows that removing Songs makes
        /// Resolve return null.
        /// </summary>
        string Game()
        {
            string game = Path.Combine(dir, "game");
            Directory.CreateDirectory(Path.Combine(game, "Songs"));
            Directory.CreateDirectory(Path.Combine(game, "Program"));
            File.WriteAllText(Path.Combine(game, "Program", "StepMania.exe"), "");
            return game;
        }

        [Fact]
        public void SelfTestPassesOnEmptyFolderAndRefusesUsedOne()
        {
            string target = Path.Combine(dir, "run");
            Assert.Equal(0, SelfTest.Run(target));
            string json = File.ReadAllText(Path.Combine(target, "test-results.json"));
            Assert.Contains("\"completed\":30,\"total\":30", json);
            Assert.DoesNotContain("\"passed\":false", json);

            File.Delete(Path.Combine(target, "test-results.json"));
            // A second run in the same folder, which still holds the first run's other output,
            // returns 3 and writes no results file.
            Assert.Equal(3, SelfTest.Run(target));
            Assert.False(File.Exists(Path.Combine(target, "test-results.json")));
        }

        [Fact]
        public void AnalyzeSolidSevenZipPack()
        {
            var plan = PackImporter.Analyze(pack);
            Assert.Equal(new[] { "Alpha", "Beta" }, plan.Groups.Keys.OrderBy(g => g));
            Assert.Equal(2, plan.Tracks);
            // Skipped entries keep the archive's forward-slash form, while Items use platform
            // separators from Path.Combine.
            Assert.Equal(new[] { "Extras/guide.pdf" }, plan.Skipped);
            Assert.Contains(plan.Items, i => i.RelativePath == Path.Combine("Beta", "Song2", "steps.ssc"));
        }

        [Fact]
        public void InstallSelectedGroupOnceWithoutOverwriting()
        {
            string game = Game(), songs = Path.Combine(game, "Songs");
            // The two start values differ, so the check below passes only if the callback ran and
            // its last call reported done equal to total.
            long lastDone = -1, lastTotal = -2;
            var plan = PackImporter.Install(pack, game, new[] { "Beta" }, CancellationToken.None, (done, total) => { lastDone = done; lastTotal = total; });
            Assert.Equal(1, plan.Tracks);
            Assert.Equal(lastTotal, lastDone);
            Assert.Equal(new[] { Path.Combine(songs, "Beta") }, Directory.GetDirectories(songs));
            Assert.Equal(new[] { "LICENSE.txt", "Song2" }, Directory.GetFileSystemEntries(Path.Combine(songs, "Beta")).Select(Path.GetFileName).OrderBy(n => n));
            string music = Path.Combine(songs, "Beta", "Song2", "music.ogg");
            Assert.Equal("beta audio", File.ReadAllText(music));

            File.WriteAllText(music, "mine");
            // Installing the same group again must throw rather than replace the file the user
            // changed.
            Assert.Throws<IOException>(() => PackImporter.Install(pack, game, new[] { "Beta" }, CancellationToken.None, null));
            Assert.Equal("mine", File.ReadAllText(music));
        }

        [Fact]
        public void CancelDuringInstallAddsNothing()
        {
            string game = Game(), songs = Path.Combine(game, "Songs");
            var cancellation = new CancellationTokenSource();
            // Cancels inside the first progress report. Songs must still be empty afterwards, so
            // nothing from either group may stay behind.
            Assert.ThrowsAny<OperationCanceledException>(() => PackImporter.Install(pack, game, new[] { "Alpha", "Beta" }, cancellation.Token, (done, total) => cancellation.Cancel()));
            Assert.Empty(Directory.GetFileSystemEntries(songs));
        }

        [Fact]
        public void ResolveAndFindInstallation()
        {
            string game = Game();
            Assert.Equal(game, InstallationFinder.Resolve(game).Root);
            Assert.Equal(game, InstallationFinder.Resolve(Path.Combine(game, "Program", "StepMania.exe")).Root);
            Assert.Single(InstallationFinder.Find(game), i => i.Root == game);

            Directory.Delete(Path.Combine(game, "Songs"));
            Assert.Null(InstallationFinder.Resolve(game));
        }
    }
}
