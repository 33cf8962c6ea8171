/*
 * Runs an end-to-end self-test of the wallpaper desktop tool. All fixtures live under a fresh
 * per-run folder, and a fake wallpaper backend stands in for Windows. Run first calls the other
 * test suites. It then drives Engine, Images, Storage, ServerSettings, ImageImport and the
 * single-instance lock through one long scenario, and later steps reuse files and settings made by
 * earlier ones, so the order matters. Each assertion goes through Check. The first failure ends
 * the run with an exception, and in both outcomes a report is written to test-results.txt in the
 * output folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// Holds the self-test entry point, its two helpers and the in-memory wallpaper backend used in
    /// place of the Windows one.
    /// </summary>
    internal static class Tests
    {
        /// <summary>
        /// Fails fast by throwing on the first false condition, so the passed list only ever holds
        /// assertions that came before the failure. On success it records a PASS line for the final
        /// report.
        /// </summary>
        static void Check(bool condition, string description, List<string> passed)
        {
            if (!condition) throw new Exception("FAIL: " + description);
            passed.Add("PASS: " + description);
        }
        /// <summary>
        /// Writes a real PNG with the given pixel size, creating parent folders first, because the
        /// code under test reads actual dimensions rather than folder names. For example, 1920x1080
        /// gets a white rectangle at (640,360) of size 480x270 over the given background colour.
        /// </summary>
        static void ImageFile(string path, int w, int h, Color color)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new Bitmap(w, h)) { using (var g = Graphics.FromImage(b)) { g.Clear(color); g.FillRectangle(Brushes.White, w / 3, h / 3, w / 4, h / 4); } b.Save(path, ImageFormat.Png); }
        }
        /// <summary>
        /// Steps share one Engine, Settings and FakeWallpaper, and several checks depend on files
        /// and state left by earlier steps. Reordering or removing a step can change the candidate
        /// counts that later steps expect.
        /// </summary>
        public static void Run(string output)
        {
            Directory.CreateDirectory(output);
            // Each run gets its own GUID-named folder, so leftovers from earlier runs cannot
            // change candidate counts or saved state.
            var r = Path.Combine(output, "case-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(r);
            var passed = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var state = Path.Combine(r, "Local");
            // The engine's Random is seeded so that random selection in engine runs repeats from
            // one run to the next.
            var settings = new Settings(); var wp = new FakeWallpaper(); var engine = new Engine(new Random(12));
            try
            {
                // The other suites run first against the same fixture root, and any exception from
                // them skips everything below.
                StandaloneTests.Run(r);
                File.WriteAllLines(Path.Combine(r, "config-compatibility-PASS.txt"), ConfigCompatibilityTests.Run(r));
                UserDisplayTests.Run(r);
                ServerSaveTests.Run(r);
                ServerSaveTests.RunImageStaging(r);
                // The version is read from the running assembly's file on disk, so this check
                // follows the build's version attributes.
                var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Check(version.FileVersion == "1.1.6.7" && version.ProductVersion == "1.1.6+build.7", "product/development/file/informational version identity", passed);

                // Acts as a settings directory in which the common DeskTop.json must stay
                // byte-for-byte unchanged through a failed server save and a local save.
                var etc = Path.Combine(r, "override", "Settings", "DeskTop");
                Directory.CreateDirectory(etc);
                var common = Path.Combine(etc, "DeskTop.json");
                File.WriteAllBytes(common, Storage.Bytes(new Settings { Selection = "Random" }));
                var commonBytes = File.ReadAllBytes(common);
                using (var remote = new ServerSettings())
                {
                    bool connectionFailed = false;
                    // No Launcher exists under this folder, so SaveAsync is expected to throw
                    // FileNotFoundException. The session must then stay not ready.
                    try { remote.SaveAsync(etc, new List<Dictionary<string, object>>(), null, null).GetAwaiter().GetResult(); }
                    catch (FileNotFoundException) { connectionFailed = true; }
                    Check(connectionFailed && !remote.SessionReady, "missing Launcher is not a connected session", passed);
                    var localOverride = new Settings { Selection = "Sequential" };
                    Storage.SaveLocalSettings(etc, localOverride);
                    // LoadSettings must return the locally saved Selection, which means the local
                    // override takes precedence over the common file, and the common file's bytes
                    // must be identical to the snapshot taken earlier.
                    Check(Storage.LoadSettings(etc).Selection == "Sequential" && File.ReadAllBytes(common).SequenceEqual(commonBytes), "local override saves after server failure without changing common settings", passed);
                }

                // No Images folder exists yet, so the engine finds no candidates and must keep the
                // current wallpaper on the single default fhd screen.
                Check(engine.Run(settings, r, state, wp, false).Kept == 1, "empty directory keeps wallpaper and terminates", passed);
                Check(!Directory.Exists(state), "no candidate does not create state or cache", passed);
                var image1920 = Path.Combine(r, "Images", "1920x1080", "A.png");
                ImageFile(image1920, 1920, 1080, Color.Navy);
                Check(engine.Run(settings, r, state, wp, false).Applied == 1, "one PNG image applies successfully", passed);
                var image2 = Path.Combine(r, "Images", "1920x1080", "B.png");
                ImageFile(image2, 1920, 1080, Color.DarkGreen);
                ImageFile(Path.Combine(r, "Images", "1920x1080", "wrong.png"), 800, 600, Color.Red);
                File.WriteAllText(Path.Combine(r, "Images", "1920x1080", "broken.jpg"), "not an image");
                var candidates = Images.Candidates(Path.Combine(r, "Images"), "1920x1080", new List<string>());
                // Only A.png and B.png qualify. wrong.png is 800x600 despite sitting in the
                // 1920x1080 folder, and broken.jpg cannot be decoded.
                Check(candidates.Count == 2, "exact candidates selected by actual dimensions; corrupt files excluded", passed);
                // A full scan keeps wrong.png, whose size differs, but still drops broken.jpg,
                // which gives 3 files: A, B and wrong.
                Check(Images.Scan(Path.Combine(r, "Images"), new List<string> { }, null).Count == 3, "different dimensions retained for random fallback", passed);
                var imageFormats = Path.Combine(r, "Formats"); Directory.CreateDirectory(imageFormats);
                using (var uncommon = new Bitmap(640, 480))
                {
                    foreach (var format in new[] { ImageFormat.Jpeg, ImageFormat.Bmp })
                    {
                        var path = Path.Combine(imageFormats, format.Equals(ImageFormat.Jpeg) ? "sample.JPG" : "sample.bmp");
                        uncommon.Save(path, format);
                        // Validate is expected to return the decoded pixel size whatever the
                        // extension's case (sample.JPG).
                        Check(Images.Supported(path) && Images.Validate(path, true) == new Size(640, 480), "decode " + format + " image", passed);
                    }
                    // GIF bytes are saved under a .png name. Validate must reject them with
                    // InvalidDataException, so the check is on content, not on the extension.
                    var disguised = Path.Combine(imageFormats, "disguised.png"); uncommon.Save(disguised, ImageFormat.Gif);
                    bool rejectedDisguised = false; try { Images.Validate(disguised, true); } catch (InvalidDataException) { rejectedDisguised = true; }
                    Check(rejectedDisguised, "renamed unsupported format rejected", passed);
                }
                // With two candidates and A.png as the previous image, the first random pick must
                // be B.png for each of 30 seeds.
                for (int i = 0; i < 30; i++)
                    Check(Images.Order(candidates, "Random", image1920, null, new Random(i))[0] == image2, "random avoids immediate repeat " + i, passed);
                // Sequential order goes A then B, and after B it wraps back to A.
                Check(Images.Order(candidates, "Sequential", image1920, null, new Random())[0] == image2 &&
                      Images.Order(candidates, "Sequential", image2, null, new Random())[0] == image1920, "sequential wraparound", passed);
                // A fixed file name yields a list containing exactly that one file.
                Check(Images.Order(candidates, "Fixed", image1920, "B.png", new Random()).Single() == image2,
                      "fixed image selects only specified file", passed);

                // Dry-run creates nothing.
                var dryState = Path.Combine(r, "Dry"); wp.Applied.Clear();
                // The last argument requests a diagnosis-only run. It must neither create the
                // state folder nor call Apply on the fake.
                engine.Run(settings, r, dryState, wp, true);
                Check(!Directory.Exists(dryState) && wp.Applied.Count == 0, "diagnosis does not mutate wallpaper/cache/state", passed);

                // Fixed invalid + mixed resolutions.
                settings.Selection = "Fixed"; settings.FixedImages["1920x1080"] = "missing.png";
                Check(engine.Run(settings, r, state, wp, false).Applied == 1, "missing fixed image falls back to another exact image", passed);
                settings.Selection = "Random";
                // A second 2560x1440 screen placed to the right of the first, with its own new
                // group, must give two applies in one run.
                wp.Screens.Add(new MonitorInfo { Id = "qhd", Bounds = new Rectangle(1920, 0, 2560, 1440) });
                var q = Path.Combine(r, "Images", "2560x1440", "Q.png"); ImageFile(q, 2560, 1440, Color.Indigo);
                Check(engine.Run(settings, r, state, wp, false).Applied == 2, "mixed monitor resolutions each select their own group", passed);
                settings.PrimaryOnly = true;
                // Only the primary fhd screen is updated. The flag is reset straight away because
                // later steps expect both screens to be considered.
                Check(engine.Run(settings, r, state, wp, false).Applied == 1, "primary only", passed); settings.PrimaryOnly = false;

                // Portrait unique monitor.
                wp.Screens = new List<MonitorInfo> { new MonitorInfo { Id = "portrait", Bounds = new Rectangle(0, 0, 1080, 1920), Primary = true } };
                settings.Fallback = "Default";
                ImageFile(Path.Combine(r, "Images", "Default", "fallback.png"), 800, 600, Color.Teal);
                Check(engine.Run(settings, r, state, wp, false).Applied == 1, "missing portrait resolution uses collection-wide random fallback", passed);
                // The legacy Keep value must load and be kept as is, while the engine still
                // applies a random image, so one apply is expected.
                settings.Fallback = "Keep"; // Legacy value is accepted and now behaves as random.
                Check(engine.Run(settings, r, state, wp, false).Applied == 1 && settings.Fallback == "Keep", "legacy Keep value is preserved while engine uses random fallback", passed);
                // Once a matching portrait group exists, that group is used instead of the
                // fallback.
                ImageFile(Path.Combine(r, "Images", "1080x1920", "portrait.png"), 1080, 1920, Color.Purple);
                Check(engine.Run(settings, r, state, wp, false).Applied == 1, "portrait resolution group", passed);

                // Failed apply must not replace the previous snapshot.
                var stateFile = Path.Combine(state, "state.json"); var saved = File.ReadAllText(stateFile);
                wp.Fail = true;
                // With Fail set, Apply throws IOException. Nothing is applied and state.json must
                // keep the earlier text.
                Check(engine.Run(settings, r, state, wp, false).Applied == 0 && File.ReadAllText(stateFile) == saved, "failed apply preserves previous selection state", passed);
                wp.Fail = false;

                // Atomic JSON roundtrip and schema/path rejection.
                Storage.Write(Path.Combine(r, "DeskTop.json"), settings);
                Check(Storage.LoadSettings(r).Fallback == "Keep", "atomic config roundtrip preserves explicit fallback", passed);
                // A config that declares version 2 must make LoadSettings throw
                // InvalidDataException rather than load it.
                File.WriteAllText(Path.Combine(r, "DeskTop.json"), "{\"Version\":2}");
                bool future = false; try { Storage.LoadSettings(r); } catch (InvalidDataException) { future = true; }
                Check(future, "future config version rejected without overwrite", passed);
                // A fixed image path that leaves its group folder must fail Validate. The entry is
                // removed again so that later runs with these settings are not rejected.
                settings.FixedImages["1080x1920"] = "../outside.png";
                bool traversal = false; try { settings.Validate(); } catch (InvalidDataException) { traversal = true; }
                Check(traversal, "fixed path traversal rejected", passed);
                settings.FixedImages.Remove("1080x1920");

                // BlockReason takes a file-existence predicate, so each call simulates exactly one
                // path existing. The first two paths must each produce a reason and the third must
                // produce null.
                Check(Engine.BlockReason(p => p == @"S:\SuperFlag.exe") != null &&
                      Engine.BlockReason(p => p == @"C:\$DsVolumeData\DsShot.bin") != null &&
                      Engine.BlockReason(p => p == @"C:\Windows\TorvaRix.dat") == null, "both runtime gates respected; obsolete marker ignored", passed);

                // The settings folder is a sibling of the DeskTop folder: <r>\Z\ETC\DeskTop becomes
                // <r>\Z\ETC\Settings\DeskTop.
                Check(Storage.DefaultSettingsDirectory(Path.Combine(r, "Z", "ETC", "DeskTop")) == Path.Combine(r, "Z", "ETC", "Settings", "DeskTop"), "ETC path independent of G drive", passed);
                // Trailing separators are trimmed and case is ignored so that only the folders
                // themselves are compared.
                Check(Path.GetDirectoryName(Program.LogFilePath).TrimEnd(Path.DirectorySeparatorChar).Equals(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase),
                    "DeskTop detail log is stored beside executable", passed);
                var stabilityClock = DateTime.UtcNow; int stabilityReads = 0, stabilityApplies = 0;
                // The first read reports Windows' default wallpaper and every later read reports
                // the target path. The injected sleep advances the fake clock instead of waiting,
                // so the check needs a result of 2 and exactly two apply calls.
                Check(WallpaperStability.Ensure(@"C:\Cache\wall.jpg",
                        () => ++stabilityReads == 1 ? @"C:\Windows\Web\Wallpaper\Windows\img0.jpg" : @"C:\Cache\wall.jpg",
                        () => stabilityApplies++, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), () => stabilityClock,
                        milliseconds => stabilityClock = stabilityClock.AddMilliseconds(milliseconds)) == 2 && stabilityApplies == 2,
                    "late Windows theme overwrite is detected and wallpaper is reapplied until stable", passed);
                // The COMException is wrapped in an IOException, so IsRpcUnavailable has to
                // recognise it through the inner exception.
                var rpcWrapped = new IOException("wrapped", new System.Runtime.InteropServices.COMException("RPC unavailable", unchecked((int)0x800706BA)));
                Check(WindowsWallpaper.IsRpcUnavailable(rpcWrapped),
                    "wrapped RPC unavailable error is classified as transient wallpaper service startup", passed);
                // While this thread holds the "Test" lease, a second TryLock on another thread
                // must return null. Join ensures duplicateAllowed is read only after the probe has
                // finished.
                using (Program.TryLock("Test"))
                {
                    bool duplicateAllowed = true;
                    var probe = new System.Threading.Thread(() => { using (var second = Program.TryLock("Test")) duplicateAllowed = second != null; });
                    probe.Start();
                    probe.Join();
                    Check(!duplicateAllowed, "single instance excludes concurrent thread", passed);
                }
                // Once the first lease is disposed, the same name must be obtainable again.
                using (var lease = Program.TryLock("Test")) { Check(lease != null, "single instance released on exit", passed); }

                var misplacedRoot = Path.Combine(r, "Mixed"); var misplacedState = Path.Combine(r, "MixedLocal");
                // A 2560x1440 image is placed in the 1920x1080 folder, so the only candidate in
                // the matching group is misfiled.
                var misplaced = Path.Combine(misplacedRoot, "Images", "1920x1080", "qhd.png"); ImageFile(misplaced, 2560, 1440, Color.Blue);
                var misplacedWp = new FakeWallpaper(); var misplacedSettings = new Settings();
                var skipped = engine.Run(misplacedSettings, misplacedRoot, misplacedState, misplacedWp, false);
                // The engine must keep the wallpaper and report the mismatch through its message
                // text, which the check matches by substring.
                Check(skipped.Kept == 1 && skipped.Messages.Any(x => x.Contains("폴더명과 실제 이미지 해상도가 다릅니다")),
                    "misfiled image is rejected without scanning and decoding every image", passed);
                var correct = Path.Combine(misplacedRoot, "Images", "1920x1080", "fhd.png");
                ImageFile(correct, 1920, 1080, Color.Yellow);
                Directory.CreateDirectory(Path.Combine(misplacedRoot, "Images", "other"));
                // Fifty undecodable files in an unrelated folder would produce messages if the
                // engine opened them. The next check requires that none of them is mentioned.
                for (int i = 0; i < 50; i++) File.WriteAllText(Path.Combine(misplacedRoot, "Images", "other", "broken-" + i + ".jpg"), "broken");
                var exactOnly = engine.Run(misplacedSettings, misplacedRoot, misplacedState, misplacedWp, false);
                // The saved state has one monitor entry, and its Source must be the correctly
                // sized file, not the misfiled one.
                Check(exactOnly.Applied == 1 && Storage.Read<SeatState>(Path.Combine(misplacedState, "state.json")).Monitors.Values.Single().Source == correct && !exactOnly.Messages.Any(x => x.Contains("broken-")),
                    "normal apply opens the matching resolution folder only and does not decode unrelated images", passed);
                // With RpcFail set, every Apply throws the service-unavailable exception. A fresh
                // state folder keeps the earlier state out of this run.
                var windowsOff = new FakeWallpaper { RpcFail = true };
                var unavailable = engine.Run(misplacedSettings, misplacedRoot, Path.Combine(r, "RpcLocal"), windowsOff, false);
                // The engine must stop after one Apply call and report the RPC message once,
                // leaving the wallpaper kept.
                Check(unavailable.Applied == 0 && unavailable.Kept == 1 && windowsOff.ApplyCalls == 1 && unavailable.Messages.Count(x => x.Contains("simulated RPC unavailable")) == 1,
                    "wallpaper RPC infrastructure failure stops after one selected image instead of scanning every candidate", passed);
                ImageFile(Path.Combine(misplacedRoot, "Images", "Removed", "excluded.png"), 2560, 1440, Color.Black);
                // The Removed folder is skipped, and the broken files are not decodable, so only
                // the misfiled and the correct image remain.
                Check(Images.Scan(Path.Combine(misplacedRoot, "Images"), new List<string>(), null).Count == 2, "Removed archive excluded from recursive scan", passed);

                var portableEtc = Path.Combine(r, "Portable", "ETC");
                var portableSettings = Path.Combine(portableEtc,"Settings", "DeskTop");
                var portableImages = Path.Combine(portableEtc, "DeskTop", "Images"); Directory.CreateDirectory(portableImages);
                // No DeskTop.json exists, so LoadSettings yields defaults and ImagesRoot must
                // resolve to ETC/DeskTop/Images, a sibling of the Settings folder.
                Check(Storage.ImagesRoot(Storage.LoadSettings(portableSettings), portableSettings) == portableImages, "EXE sibling Images discovered when no settings exist", passed);
                var explicitRoot = new Settings { ImageRoot = "CustomImages" }; Storage.Write(Path.Combine(portableSettings, "DeskTop.json"), explicitRoot);
                Check(Storage.LoadSettings(portableSettings).ImageRoot == "CustomImages", "explicit saved image folder remains authoritative", passed);
                // The shared file's text is captured before the local save, so the next check can
                // prove it was not rewritten.
                var sharedSettingsBeforeLocal = File.ReadAllText(Path.Combine(portableSettings, "DeskTop.json"));
                explicitRoot.Selection = "Sequential"; Storage.SaveLocalSettings(portableSettings, explicitRoot);
                Check(Storage.LoadSettings(portableSettings).Selection == "Sequential" && File.ReadAllText(Path.Combine(portableSettings, "DeskTop.json")) == sharedSettingsBeforeLocal,
                    "current-seat save does not overwrite shared settings", passed);

                // Both images in the group are excluded for this seat, so the engine keeps the
                // wallpaper, and the excluded files must still exist on disk.
                misplacedSettings.ExcludedImages.Add(misplaced); misplacedSettings.ExcludedImages.Add(correct);
                Check(engine.Run(misplacedSettings, misplacedRoot, misplacedState, misplacedWp, false).Kept == 1 && File.Exists(misplaced),
                    "seat-only image exclusions preserve source files", passed);
                Check(!Images.ValidGroup("../1920x1080") && Images.ValidGroup("1080x1920"), "safe resolution group keys", passed);

                // Images are laid out as the root collection plus Game and Seasons/<name>
                // subfolders, each with its own resolution groups.
                var labelled = Path.Combine(r, "Themed"); var labelledSettings = new Settings { ImageRoot = Path.Combine(labelled, "Images") };
                var labelledState = Path.Combine(labelled, "Local"); var labelledWp = new FakeWallpaper();
                var legacy = Path.Combine(labelled, "Images", "1920x1080", "custom.png"); ImageFile(legacy, 1920, 1080, Color.Gray);
                var game = Path.Combine(labelled, "Images", "Game", "1920x1080", "game.png"); ImageFile(game, 1920, 1080, Color.Orange);
                var spring = Path.Combine(labelled, "Images", "Seasons", "Spring", "1920x1080", "spring.png"); ImageFile(spring, 1920, 1080, Color.GreenYellow);
                var winter = Path.Combine(labelled, "Images", "Seasons", "Winter", "1920x1080", "winter.png"); ImageFile(winter, 1920, 1080, Color.Snow);
                engine.Run(labelledSettings, labelled, labelledState, labelledWp, false);
                // With no Theme set, only the root collection counts, so its single image must be
                // chosen over the game and season images.
                Check(Storage.Read<SeatState>(Path.Combine(labelledState, "state.json")).Monitors.Values.Single().Source == legacy, "legacy settings default to custom theme and exclude reserved theme folders", passed);
                labelledSettings.Theme = "Game"; engine.Run(labelledSettings, labelled, labelledState, labelledWp, false);
                // State entries are keyed by Storage.Hash of "monitor|resolution|theme", with the
                // season appended for the Season theme, so each theme keeps its own entry.
                Check(Storage.Read<SeatState>(Path.Combine(labelledState, "state.json")).Monitors[Storage.Hash("fhd|1920x1080|Game")].Source == game, "game theme uses only game collection", passed);
                labelledSettings.Theme = "Season"; labelledSettings.Season = "Spring"; engine.Run(labelledSettings, labelled, labelledState, labelledWp, false);
                Check(Storage.Read<SeatState>(Path.Combine(labelledState, "state.json")).Monitors[Storage.Hash("fhd|1920x1080|Season|Spring")].Source == spring, "spring theme uses spring collection", passed);
                labelledSettings.Season = "Winter"; engine.Run(labelledSettings, labelled, labelledState, labelledWp, false);
                Check(Storage.Read<SeatState>(Path.Combine(labelledState, "state.json")).Monitors[Storage.Hash("fhd|1920x1080|Season|Winter")].Source == winter, "winter theme uses winter collection", passed);

                var publishRoot = Path.Combine(r, "publish-source");
                ImageFile(Path.Combine(publishRoot, "1920x1080", "wall.png"), 1920, 1080, Color.Green);
                var publishSettings = new Settings { ImageRoot = publishRoot };
                // Draft must list one image entry and one config entry, with forward-slash paths
                // under DeskTop/, without starting any server session.
                var fileDrafts = ServerSettings.Draft(publishSettings, r);
                Check(fileDrafts.Count == 2 && fileDrafts.Any(f => (string)f["path"] == "DeskTop/Images/1920x1080/wall.png"), "server draft includes image and config without starting authentication", passed);
                var labelledDrafts = ServerSettings.Draft(labelledSettings, labelled);
                Check(labelledDrafts.Any(f => (string)f["path"] == "DeskTop/Images/Game/1920x1080/game.png") &&
                    labelledDrafts.Any(f => (string)f["path"] == "DeskTop/Images/Seasons/Spring/1920x1080/spring.png"),
                    "server draft carries game and seasonal collections", passed);
                // The config entry's Base64 content is decoded and must carry the portable
                // "Images" root, while publishSettings keeps its absolute ImageRoot.
                Check(Encoding.UTF8.GetString(Convert.FromBase64String((string)fileDrafts.Single(f => (string)f["path"] == "DeskTop/DeskTop.json")["contentBase64"])).Contains("\"ImageRoot\":\"Images\"") && publishSettings.ImageRoot == publishRoot,
                    "server draft uses portable paths and leaves current-seat config untouched", passed);
                // The launcher is looked up two levels above Settings/DeskTop, inside the ETC
                // folder.
                Check(ServerSettings.Launcher(Path.Combine(r, "ETC", "Settings", "DeskTop")) == Path.Combine(r, "ETC", "ETCLauncher.exe"), "server settings use shared authenticated launcher entry", passed);

                var importRoot = Path.Combine(r, "Selected destination"); var importSettings = new Settings { ImageRoot = importRoot };
                var configuredRoot = importSettings.ImageRoot;
                var sourceBytes = File.ReadAllBytes(image1920);
                // The final argument false means the group comes from the image's measured size:
                // A.png is 1920x1080, so it lands in that group.
                var copied = ImageImport.Copy(importSettings, r, image1920, false);
                Check(copied == Path.Combine(configuredRoot, "1920x1080", "A.png") && File.ReadAllBytes(copied).SequenceEqual(sourceBytes), "import copies source bytes into selected destination and actual resolution group", passed);
                Check(importSettings.ImageRoot == configuredRoot && File.ReadAllBytes(image1920).SequenceEqual(sourceBytes), "import preserves configured destination and original source", passed);
                // Importing the same file again must produce a different path, and the first
                // copy's bytes must be unchanged.
                var renamed = ImageImport.Copy(importSettings, r, image1920, false);
                Check(renamed != copied && File.Exists(renamed) && File.ReadAllBytes(copied).SequenceEqual(sourceBytes), "same-name import preserves both files without overwriting", passed);
                // A source that already lies inside the destination yields null rather than a
                // copy.
                Check(ImageImport.Copy(importSettings, r, copied, false) == null, "import from destination itself is skipped", passed);
                // Passing true sends the image to the Default group regardless of its size.
                Check(Path.GetDirectoryName(ImageImport.Copy(importSettings, r, image2, true)) == Path.Combine(configuredRoot, "Default"), "explicit Default group imports into selected destination", passed);
                var themedImport = new Settings { ImageRoot = Path.Combine(r, "Theme import"), Theme = "Game" };
                Check(ImageImport.Copy(themedImport, r, image1920, false) == Path.Combine(themedImport.ImageRoot, "Game", "1920x1080", "A.png"), "game import copies into game theme and resolution", passed);
                themedImport.Theme = "Season"; themedImport.Season = "Autumn";
                // Season imports go under Seasons/<season>/<resolution>, and the season folder is
                // created even though no Autumn images existed before.
                Check(ImageImport.Copy(themedImport, r, image2, false) == Path.Combine(themedImport.ImageRoot, "Seasons", "Autumn", "1920x1080", "B.png"), "season import copies into selected season and resolution", passed);
                var folderSource = Path.Combine(r, "Folder source");
                ImageFile(Path.Combine(folderSource, "first.png"), 1920, 1080, Color.Coral);
                ImageFile(Path.Combine(folderSource, "nested", "second.png"), 2560, 1440, Color.Cyan);
                File.WriteAllText(Path.Combine(folderSource, "nested", "broken.jpg"), "invalid");
                File.WriteAllText(Path.Combine(folderSource, "ignored.txt"), "ignore");
                // The destination lies inside the source folder, so a recursive walk would
                // otherwise see its own output.
                var folderImport = new Settings { ImageRoot = Path.Combine(folderSource, "Library"), Theme = "Game" };
                var folderResult = ImageImport.CopyFolder(folderImport, r, folderSource);
                // Two valid images are imported and broken.jpg counts as the one error.
                // ignored.txt is not counted as an error, and the destination subtree is not
                // imported again.
                Check(folderResult.Imported == 2 && folderResult.Errors.Count == 1 &&
                    File.Exists(Path.Combine(folderImport.ImageRoot, "Game", "1920x1080", "first.png")) &&
                    File.Exists(Path.Combine(folderImport.ImageRoot, "Game", "2560x1440", "second.png")),
                    "folder import recursively classifies actual resolutions into selected theme and ignores its destination subtree", passed);
                Check(File.Exists(Path.Combine(folderSource, "first.png")) && File.Exists(Path.Combine(folderSource, "nested", "second.png")),
                    "folder import preserves original files", passed);
                // A source inside the theme destination must be refused with IOException.
                bool rejectedSelfFolder = false; try { ImageImport.CopyFolder(folderImport, r, Path.Combine(folderImport.ImageRoot, "Game")); }
                catch (IOException) { rejectedSelfFolder = true; }
                Check(rejectedSelfFolder, "folder import rejects a source inside the selected theme destination", passed);
                var relativeDestination = new Settings { ImageRoot = "Relative library" };
                // A relative ImageRoot is resolved against the settings directory (r) when
                // copying, and the stored value stays relative.
                Check(ImageImport.Copy(relativeDestination, r, image2, false) == Path.Combine(r, "Relative library", "1920x1080", "B.png") &&
                    relativeDestination.ImageRoot == "Relative library", "relative destination remains relative and resolves against settings directory", passed);
                var invalidImport = Path.Combine(r, "invalid-import.jpg"); File.WriteAllText(invalidImport, "invalid");
                // Any exception counts as rejection here, and no file named invalid-import.jpg may
                // appear anywhere under the import root.
                bool rejectedInvalid = false; try { ImageImport.Copy(importSettings, r, invalidImport, false); } catch { rejectedInvalid = true; }
                Check(rejectedInvalid && Directory.GetFiles(importRoot, "invalid-import.jpg", SearchOption.AllDirectories).Length == 0, "invalid image rejected without copying", passed);
                // ImageRoot points at an existing file, so creating the destination must fail with
                // IOException. The file's content and the setting must be left unchanged.
                var blockedParent = Path.Combine(r, "destination-is-file"); File.WriteAllText(blockedParent, "preserve");
                var blockedSettings = new Settings { ImageRoot = blockedParent };
                bool rejectedBlocked = false; try { ImageImport.Copy(blockedSettings, r, image1920, false); } catch (IOException) { rejectedBlocked = true; }
                Check(rejectedBlocked && blockedSettings.ImageRoot == blockedParent && File.ReadAllText(blockedParent) == "preserve", "destination write failure never switches to AppData or alters existing file", passed);
                // The import root now holds A.png, its renamed copy and Default/B.png, plus the
                // config entry, which makes 4 drafts.
                var importDrafts = ServerSettings.Draft(importSettings, r);
                var imageDraft = importDrafts.Single(f => (string)f["path"] == "DeskTop/Images/1920x1080/A.png");
                // Image entries carry an empty contentBase64 plus assetSize, and (used below)
                // sha256 and sourcePath, instead of the bytes themselves.
                Check(importDrafts.Count == 4 && (string)imageDraft["contentBase64"] == "" && Convert.ToInt64(imageDraft["assetSize"]) == sourceBytes.Length, "server draft carries image metadata instead of inline bytes", passed);
                // BitConverter gives uppercase hex pairs separated by dashes, and removing the
                // dashes yields the digest format the draft must match.
                using (var hash = SHA256.Create()) Check((string)imageDraft["sha256"] == BitConverter.ToString(hash.ComputeHash(sourceBytes)).Replace("-", ""), "server image payload SHA256 matches imported source", passed);
                var serverPayload = Path.Combine(r, "Server fixture");
                // Builds the server-side folder as an upload would: entries with sourcePath are
                // copied from disk, and the others are decoded from Base64.
                foreach (var file in importDrafts)
                {
                    var target = Path.Combine(serverPayload, ((string)file["path"]).Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (file.ContainsKey("sourcePath")) File.Copy((string)file["sourcePath"], target);
                    else File.WriteAllBytes(target, Convert.FromBase64String((string)file["contentBase64"]));
                }
                var copiedSettings = Storage.Read<Settings>(Path.Combine(serverPayload, "DeskTop", "DeskTop.json"));
                // From the copied payload alone, the portable root must find all three images.
                Check(copiedSettings.ImageRoot == "Images" && Images.Scan(Storage.ImagesRoot(copiedSettings, Path.Combine(serverPayload, "DeskTop")), new List<string>(), null).Count == 3,
                    "copied server payload resolves all images using portable server paths", passed);
                copiedSettings.ExcludedImages.Add("Images/1920x1080/A.png");
                // Exclusions written as server-relative paths must still drop A.png, leaving two
                // images and the config.
                Check(ServerSettings.Draft(copiedSettings, Path.Combine(serverPayload, "DeskTop")).Count == 3,
                    "re-publishing server relative exclusions does not re-enable excluded images", passed);
                var largeRoot = Path.Combine(r, "large-images"); Directory.CreateDirectory(Path.Combine(largeRoot, "2560x1440"));
                using (var large = new Bitmap(2560, 1440))
                {
                    large.Save(Path.Combine(largeRoot, "2560x1440", "large-a.bmp"), ImageFormat.Bmp);
                    large.Save(Path.Combine(largeRoot, "2560x1440", "large-b.bmp"), ImageFormat.Bmp);
                }
                var largeDrafts = ServerSettings.Draft(new Settings { ImageRoot = largeRoot }, r);
                // Two uncompressed 2560x1440 bitmaps together exceed 16 MiB, and Draft must still
                // list both plus the config.
                Check(largeDrafts.Where(f => f.ContainsKey("assetSize")).Sum(f => Convert.ToInt64(f["assetSize"])) > 16777216L && largeDrafts.Count == 3,
                    "valid wallpaper image set exceeds 16MB without inline allocation or rejection", passed);
                // Imports are expected to clean up any .tmp files. None may remain anywhere under
                // the import root.
                Check(!Directory.GetFiles(importRoot, "*.tmp", SearchOption.AllDirectories).Any(), "successful imports leave no temporary files", passed);

                // Summary lines go after the PASS lines. Timings come from the fake backend, so
                // they do not reflect real wallpaper speed.
                passed.Add("Elapsed milliseconds: " + sw.ElapsedMilliseconds + " (mock wallpaper, not live performance)");
                passed.Add("Fixture directory: " + r);
                passed.Add("No Windows wallpaper writes were made.");
                Program.WriteReport(Path.Combine(output, "test-results.txt"), string.Join(Environment.NewLine, passed));
            }
            catch (Exception ex)
            {
                // On failure the report holds the passes collected so far followed by the
                // exception. The exception is then rethrown, so the caller still sees the failure.
                Program.WriteReport(Path.Combine(output, "test-results.txt"), string.Join(Environment.NewLine, passed) + Environment.NewLine + ex);
                throw;
            }
        }

        /// <summary>
        /// In-memory IWallpaper used in place of the Windows backend. Tests change its screens and
        /// failure switches between engine runs.
        /// </summary>
        sealed class FakeWallpaper : IWallpaper
        {
            /// <summary>
            /// Starts with a single primary 1920x1080 screen with id "fhd", which the state hash
            /// keys above depend on.
            /// </summary>
            public List<MonitorInfo> Screens = new List<MonitorInfo> { new MonitorInfo { Id = "fhd", Bounds = new Rectangle(0, 0, 1920, 1080), Primary = true } };
            public List<string> Applied = new List<string>(); public bool Fail; public bool RpcFail; public int ApplyCalls;

            /// <summary>
            /// Returns the live list, so edits to Screens between runs change what the engine sees.
            /// </summary>
            public List<MonitorInfo> Monitors() { return Screens; }
            /// <summary>
            /// ApplyCalls is incremented before the failure switches are checked, so failed calls
            /// are counted too. RpcFail is checked before Fail.
            /// </summary>
            public void Apply(string id, string path, string position)
            {
                ApplyCalls++;
                if (RpcFail) throw new WallpaperServiceUnavailableException("simulated RPC unavailable", new System.Runtime.InteropServices.COMException("RPC server unavailable", unchecked((int)0x800706BA)));
                if (Fail) throw new IOException("simulated failure");
                // A successful apply still decodes the file and records "id|path", so a bad image
                // the engine passes through fails here.
                Images.Validate(path, true); Applied.Add(id + "|" + path);
            }
            public void Dispose() { }
        }
    }
}
