/*
 * Registers self-contained license-handling checks for the pack importer, each building a small
 * zip with Fixture and then calling PackImporter.Install or PackImporter.Analyze. Every fixture
 * holds exactly one chart folder plus the license documents under test, so the expected track
 * count is always one. The checks assert that license text is only reported and preserved, never
 * treated as a grant or a reason to block an install. All cases share one game directory, so each
 * uses its own group name and therefore its own Songs folder. The last checks call the
 * PackLicenses paging and allowlist helpers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SimFileLoader
{
    internal static class PackLicenseTests
    {
        /// <summary>
        /// Builds root/group.zip containing one song folder (group/Song with a chart and an audio
        /// file) plus each docs entry, with the dictionary key used verbatim as the entry path, so
        /// documents can sit at the archive root, the group level or deeper.
        /// </summary>
        static string Fixture(string root, string group,
                              Dictionary<string, byte[]> docs)
        {
            string archive = Path.Combine(root, group + ".zip");
            // Create mode opens the file as a new file, so building the same group twice under one
            // root fails; each test therefore picks a distinct group name.
            using (var z = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // Each entry stream is disposed before the next CreateEntry, because a zip in
                // Create mode allows only one open entry at a time.
                using (var s = new StreamWriter(
                    z.CreateEntry(group + "/Song/steps.sm").Open()))
                    s.Write("synthetic chart");
                using (var s = new StreamWriter(
                    z.CreateEntry(group + "/Song/music.ogg").Open()))
                    s.Write("synthetic audio");
                foreach (var d in docs)
                    using (var s = z.CreateEntry(d.Key).Open())
                        s.Write(d.Value, 0, d.Value.Length);
            }
            return archive;
        }

        /// <summary>
        /// A BOM-less encoder keeps the stored bytes equal to the body text, which the byte and
        /// text comparisons below rely on.
        /// </summary>
        static Dictionary<string, byte[]> Doc(string name, string body)
        {
            return new Dictionary<string, byte[]> {
                { name, new UTF8Encoding(false).GetBytes(body) }
            };
        }

        static void Check(bool value, string message)
        {
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so every test name here must be unique.
        /// </summary>
        internal static void Add(string root, string game,
                                 Dictionary<string, Action> tests)
        {
            // With no documents, the summary must fall back to the unconfirmed message while the
            // songs folder is still created.
            tests.Add("license_missing_does_not_block_install", () => {
                var plan = PackImporter.Install(
                    Fixture(root, "NoLicense",
                            new Dictionary<string, byte[]>()), game);
                Check(plan.License.Documents.Count == 0 &&
                      plan.License.Summary.StartsWith("License not confirmed") &&
                      Directory.Exists(
                          Path.Combine(game, "Songs", "NoLicense")),
                    "Unknown terms must remain advisory.");
            });
            // LICENSE.txt sits at the archive root, yet it is expected under Songs/Restricted, and
            // it must not raise the track count above the single chart folder.
            tests.Add("license_restrictive_does_not_block_install", () => {
                string text = "CC BY-NC 4.0. Music has separate restrictions. " +
                              "Personal use only. All rights reserved.";
                var plan = PackImporter.Install(
                    Fixture(root, "Restricted", Doc("LICENSE.txt", text)), game);
                Check(plan.License.Summary.Contains("CC BY-NC 4.0") &&
                      plan.License.Summary.Contains("not verified"),
                    "Must display an unverified reference, not a permission.");
                Check(File.ReadAllText(Path.Combine(
                          game, "Songs", "Restricted", "LICENSE.txt")) == text,
                    "Archive-level license was not preserved.");
                Check(plan.Tracks == 1, "License document counted as a song.");
            });
            // One document sits at group level and one inside the song folder, so the summary must
            // report several references and the details must keep each path and its stated scope.
            tests.Add("license_mixed_scope_not_certified", () => {
                var docs = Doc("Mixed/LICENSE", "Charts only: CC BY 4.0");
                docs.Add("Mixed/Song/README.md", Encoding.UTF8.GetBytes(
                    "Music: CC BY-NC 4.0. No permission for graphics."));
                var plan = PackImporter.Install(Fixture(root, "Mixed", docs),
                                                game);
                Check(plan.License.Summary.StartsWith("Multiple") &&
                      plan.License.Documents.Count == 2,
                    "Mixed references need review.");
                Check(plan.License.Details.Contains("Mixed/Song/README.md") &&
                      plan.License.Details.Contains("Charts only"),
                    "Source and scope missing.");
            });
            // Text that names no recognizable license must stay unconfirmed, but the file is still
            // installed with the group prefix removed.
            tests.Add("license_custom_terms_preserved", () => {
                var plan = PackImporter.Install(Fixture(root, "Custom",
                    Doc("Custom/README.md",
                        "Permission granted separately to the buyer. " +
                        "Contact the author.")), game);
                Check(plan.License.Summary.Contains("not confirmed") &&
                      plan.License.Documents.Count == 1,
                    "Do not invent custom permissions.");
                Check(File.Exists(Path.Combine(
                          game, "Songs", "Custom", "README.md")),
                    "Custom terms lost.");
            });
            // Analyze takes only the archive, so this case writes nothing to the game directory; a
            // docs subfolder without a chart must not count as a track.
            tests.Add("license_nested_docs_not_songs", () => {
                var plan = PackImporter.Analyze(Fixture(root, "NestedDocs",
                    Doc("NestedDocs/docs/COPYING",
                        "CC0 1.0 applies only to charts.")));
                Check(plan.Tracks == 1 &&
                      plan.License.Summary.Contains("CC0"),
                    "Documentation directory treated as a song.");
            });
            // A negated mention is still only a found, unverified reference, and the details must
            // keep the original wording so the qualification stays visible.
            tests.Add("license_mentions_not_permissions", () => {
                var plan = PackImporter.Analyze(Fixture(root, "Negated",
                    Doc("Negated/README.txt",
                        "This music is NOT under CC BY 4.0. All rights reserved.")));
                Check(plan.License.Summary.Contains("reference found") &&
                      plan.License.Summary.Contains("not verified"),
                    "A mention must never grant permission.");
                Check(plan.License.Details.Contains("NOT under"),
                    "Original qualification hidden.");
            });
            tests.Add("license_free_download_not_license", () => {
                Check(PackImporter.Analyze(Fixture(root, "FreeDownload",
                    Doc("README.txt", "Free download! Enjoy the songs."))
                    ).License.Summary.StartsWith("License not confirmed"),
                    "Free download is not a license.");
            });
            // Each 'x' is one byte in UTF-8, so the file is exactly one byte over
            // MaxDocumentBytes; it must be flagged and left unread but still installed.
            tests.Add("license_size_limit_advisory", () => {
                var plan = PackImporter.Install(Fixture(root, "LargeDoc",
                    Doc("LargeDoc/LICENSE",
                        new string('x', PackLicenses.MaxDocumentBytes + 1))),
                    game);
                Check(plan.License.Incomplete &&
                      plan.License.Documents.Count == 0 &&
                      plan.License.Summary.Contains("incomplete"),
                    "Oversized document must be flagged.");
                Check(File.Exists(Path.Combine(
                          game, "Songs", "LargeDoc", "LICENSE")),
                    "Oversized license prevented import or was discarded.");
            });
            // The loop runs from 0 to MaxDocuments inclusive, giving MaxDocuments + 1 files: all
            // of them must be counted as candidates while only MaxDocuments are read.
            tests.Add("license_count_limit", () => {
                var docs = new Dictionary<string, byte[]>();
                for (int i = 0; i <= PackLicenses.MaxDocuments; i++)
                    docs.Add("DocCount/README-" + i + ".txt",
                        Encoding.UTF8.GetBytes("Terms to review"));
                var report = PackImporter.Analyze(Fixture(
                    root, "DocCount", docs)).License;
                Check(report.Incomplete &&
                      report.Candidates == PackLicenses.MaxDocuments + 1 &&
                      report.Documents.Count == PackLicenses.MaxDocuments,
                    "Document count bound failed.");
            });
            // Six 60000-byte documents, each within the per-file limit, must together exhaust the
            // total budget so that exactly four are read.
            tests.Add("license_total_budget", () => {
                var docs = new Dictionary<string, byte[]>();
                for (int i = 0; i < 6; i++)
                    docs.Add("DocBudget/LICENSE-" + i + ".txt",
                        Encoding.UTF8.GetBytes(new string('a', 60000)));
                var report = PackImporter.Analyze(Fixture(
                    root, "DocBudget", docs)).License;
                Check(report.Incomplete && report.Documents.Count == 4,
                    "Total document byte budget failed.");
            });
            // Three 0xFF bytes are not valid UTF-8, so decoding must fail and the document be
            // dropped with the report marked incomplete, not read as text.
            tests.Add("license_encoding_error_not_permission", () => {
                var docs = new Dictionary<string, byte[]> {
                    { "InvalidText/LICENSE.txt", new byte[] { 255, 255, 255 } }
                };
                var report = PackImporter.Install(Fixture(root, "InvalidText",
                    docs), game).License;
                Check(report.Incomplete && report.Documents.Count == 0,
                    "Invalid text silently accepted.");
            });
            // Encoding.Unicode is little-endian UTF-16, and its preamble supplies the BOM; the
            // non-ASCII text must decode back unchanged, and the license URL alone must yield the
            // named reference.
            tests.Add("license_unicode_and_official_url", () => {
                string text = "Muzyka — źródło: " +
                              "https://creativecommons.org/licenses/" +
                              "by-nc-sa/4.0/";
                var unicode = new Dictionary<string, byte[]> {
                    { "UnicodeDoc/LICENSE.txt",
                      Encoding.Unicode.GetPreamble()
                      .Concat(Encoding.Unicode.GetBytes(text)).ToArray() }
                };
                var report = PackImporter.Analyze(Fixture(root, "UnicodeDoc",
                    unicode)).License;
                Check(report.Documents[0].Text == text &&
                      report.Summary.Contains("CC BY-NC-SA 4.0"),
                    "UTF-16 or URL reference lost.");
            });
            // Both entries would land at Songs/Collision/LICENSE.txt, so Install must throw
            // InvalidDataException before leaving a folder; any other exception type escapes and
            // fails the test.
            tests.Add("license_root_collision_rejected", () => {
                var docs = Doc("LICENSE.txt", "Root");
                docs.Add("Collision/LICENSE.txt", Encoding.UTF8.GetBytes("Group"));
                bool rejected = false;
                try { PackImporter.Install(Fixture(root, "Collision", docs), game); }
                catch (InvalidDataException) { rejected = true; }
                Check(rejected && !Directory.Exists(
                          Path.Combine(game, "Songs", "Collision")),
                    "Conflicting filenames must not overwrite documents.");
            });
            // At 76 characters per line, 2500 characters need at least 33 lines, more than two
            // 16-line pages; joining the pages with nothing still finds the reference only if no
            // break is inserted inside it.
            tests.Add("license_pages_bounded_no_scroll", () => {
                var pages = PackLicenses.Pages(new string('a', 2500) +
                                               "\nCC BY-NC 4.0\n");
                Check(pages.Count > 1 && pages.All(p =>
                        p.Split('\n').Length <= 16 &&
                        p.Split('\n').All(l => l.Length <= 76)),
                    "Document page exceeds fixed layout.");
                Check(string.Join("", pages).Contains("CC BY-NC 4.0"),
                    "Document tail was dropped.");
            });
            // README.md is accepted in the mixed-scope case, but file.md is rejected here, so the
            // check depends on the file name and not only on its extension; extension case is
            // ignored, and a bare LICENSE qualifies.
            tests.Add("license_document_allowlist", () => {
                Check(!PackLicenses.IsDocument("LICENSE.exe") &&
                      !PackLicenses.IsDocument("README.html") &&
                      !PackLicenses.IsDocument("file.md") &&
                      PackLicenses.IsDocument("LICENSE") &&
                      PackLicenses.IsDocument("Credits.TXT"),
                    "Metadata allowlist is too broad.");
            });
        }
    }
}
