/*
 * Provides a self-check for loading settings, plus helpers that find, check and order image files.
 * ConfigCompatibilityTests.Run writes a series of settings texts into a scratch folder under the
 * given root. It loads each one while the file is read-only and held open, and records pass lines
 * and SHA-256 digests showing that loading left the bytes alone and added no files. Images walks
 * folder trees within fixed budgets, checks file content, matches sizes to resolution groups and
 * orders candidates by selection mode. MonitorInfo and RunResult carry data and build display text
 * in ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TorvaRix.DeskTop {
    internal static class ConfigCompatibilityTests {
        /// <summary>
        /// Returns the PASS lines in the order they ran. Any failed check throws at once, so a
        /// returned list means every case passed.
        /// </summary>
        internal static List<string> Run(string root) {
            List<string> passed = new List<string>();
            List<string> hashes = new List<string>();
            string directory = Storage.SelectDirectory(Path.Combine(root, "desktop-compat"), null, true, false);
            Directory.CreateDirectory(directory);
            string path = Storage.LocalSettingsPath(directory);
            // Throws on the first failure and ends the whole run; only passing checks are
            // recorded.
            Action<bool, string> check = delegate(bool ok, string name) {
                if (!ok) throw new Exception("FAIL config compatibility: " + name);
                passed.Add("PASS " + name);
            };
            // With reject set to true, the text must fail to load with one of four exception types
            // and verify may be null. With reject set to false, the load must succeed and verify
            // inspects the result.
            Action<string, string, Action<Settings>, bool> verifyCandidate = delegate(string name, string text, Action<Settings> verify, bool reject) {
                // The attribute is cleared first because writing to a read-only file throws. The
                // text is written as UTF-8 without a BOM so the file starts with the JSON itself.
                File.SetAttributes(path, FileAttributes.Normal);
                File.WriteAllText(path, text, new UTF8Encoding(false));
                byte[] before = File.ReadAllBytes(path);
                File.SetAttributes(path, FileAttributes.ReadOnly);
                Exception failure = null;
                Settings loaded = null;
                // This handle shares only Read, so any open for writing fails while it is held.
                // Together with the read-only attribute and the byte comparison, this exposes any
                // write made during the load.
                using (FileStream hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The exception is kept instead of thrown so the byte and hash checks still
                    // run for cases that are expected to be rejected.
                    try { loaded = Storage.LoadSettings(directory); } catch (Exception error) { failure = error; }
                    check(before.SequenceEqual(File.ReadAllBytes(path)), name + " original bytes unchanged under read-only lock");
                    using (SHA256 sha = SHA256.Create()) hashes.Add(name + " | before=" + BitConverter.ToString(sha.ComputeHash(before)).Replace("-", "") + " | after=" + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""));
                }
                // A load that succeeds leaves failure null, which matches none of the types, so a
                // silently accepted invalid text fails here.
                if (reject) check(failure is SerializationException || failure is InvalidDataException || failure is FormatException || failure is ArgumentException, name + " rejected explicitly without silent defaults");
                else {
                    if (failure != null) throw new Exception(name, failure);
                    verify(loaded);
                }
                // The settings file must be the only file in the folder, so any backup or
                // temporary file left behind by loading fails the case.
                check(Directory.GetFiles(directory).Length == 1, name + " no auto-save/backup");
                File.SetAttributes(path, FileAttributes.Normal);
            };

            // verifyCandidate starts by setting attributes, which needs an existing file; this
            // creates it.
            File.WriteAllText(path, "{}");
            verifyCandidate("minimal old", "{}", delegate(Settings s) {
                check(s.Version == 1 && s.ImageRoot == "Images" && s.Selection == "Random" && s.Fallback == "AnyRandom" && s.Position == "Fill" && s.Theme == "Custom" && s.Season == "Spring" && !s.PrimaryOnly && s.FixedImages.Count == 0 && s.ExcludedImages.Count == 0, "missing fields use declared defaults");
            }, false);
            verifyCandidate("explicit values", "{\"ImageRoot\":\"custom-images\",\"Selection\":\"Fixed\",\"Fallback\":\"Keep\",\"Position\":\"Center\",\"PrimaryOnly\":false,\"FixedImages\":{},\"ExcludedImages\":[]}", delegate(Settings s) {
                check(s.ImageRoot == "custom-images" && s.Selection == "Fixed" && s.Fallback == "Keep" && s.Position == "Center" && s.PrimaryOnly == false && s.FixedImages.Count == 0 && s.ExcludedImages.Count == 0, "explicit saved preferences and empty collections preserved");
            }, false);
            verifyCandidate("null collections", "{\"FixedImages\":null,\"ExcludedImages\":null}", delegate(Settings s) {
                check(s.FixedImages.Count == 0 && s.ExcludedImages.Count == 0, "null optional collections repaired in memory");
            }, false);
            // An unknown property must survive a clone and serialization instead of being dropped.
            verifyCandidate("future fields", "{\"FutureOption\":{\"enabled\":false,\"number\":0,\"text\":\"\"}}", delegate(Settings s) {
                string json = Encoding.UTF8.GetString(Storage.Bytes(Storage.Clone(s)));
                check(json.Contains("FutureOption") && json.Contains("enabled"), "future property preserved through draft clone");
            }, false);
            // Truncated JSON, non-object roots, a zero Version, an empty ImageRoot, wrongly typed
            // values and null entries inside collections must each be rejected explicitly.
            foreach (string text in new string[] { "{", "null", "[]", "{\"Version\":0}", "{\"ImageRoot\":\"\"}", "{\"PrimaryOnly\":{}}", "{\"FixedImages\":[]}", "{\"PrimaryOnly\":\"false\"}", "{\"Version\":\"1\"}", "{\"ExcludedImages\":[null]}", "{\"FixedImages\":{\"1920x1080\":null}}" }) verifyCandidate("invalid " + text, text, null, true);

            string statePath = Path.Combine(root, "state-compat.json");
            File.WriteAllText(statePath, "{\"Monitors\":null,\"FutureState\":true}");
            byte[] stateBefore = File.ReadAllBytes(statePath);
            SeatState state = Storage.Read<SeatState>(statePath);
            // A null Monitors map must come back empty, the unknown FutureState field must
            // reappear when serialized, and the file must be unchanged.
            check(state.Monitors.Count == 0 && Encoding.UTF8.GetString(Storage.Bytes(state)).Contains("FutureState") && stateBefore.SequenceEqual(File.ReadAllBytes(statePath)), "state null map and future metadata preserved without write");
            File.WriteAllLines(Path.Combine(root, "DeskTop-config-read-hashes.txt"), hashes);
            return passed;
        }

    }

    public sealed class MonitorInfo {
        public string Id;
        /// <summary>
        /// Width then height, e.g. 1920 by 1080 gives "1920x1080". This is the same form ValidGroup
        /// accepts and Candidates compares against.
        /// </summary>
        public string Resolution { get { return Bounds.Width + "x" + Bounds.Height; } }
        public System.Drawing.Rectangle Bounds; public bool Primary;
        /// <summary>
        /// The label prefix differs for the primary monitor.
        /// </summary>
        public override string ToString() { return (Primary ? "주 모니터 · " : "모니터 · ") + Resolution; }
    }
    public static class Images {
        /// <summary>
        /// Checks only the extension, case-insensitively: "a.JPG" passes, while "a.gif" or a name
        /// with no extension fails. Validate checks the actual content.
        /// </summary>
        public static bool Supported(string p) { return new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(p).ToLowerInvariant()); }
        /// <summary>
        /// Accepts "Default" or WIDTHxHEIGHT with 3 to 5 digits each and both sides from 200 to
        /// 16384. "1920x1080" passes, "100x100" fails the minimum and "20000x1080" fails the
        /// maximum. A null group is matched as "" and fails.
        /// </summary>
        public static bool ValidGroup(string group) { if (group == "Default") return true; var match = System.Text.RegularExpressions.Regex.Match(group ?? "", @"^(\d{3,5})x(\d{3,5})$"); if (!match.Success) return false; int width = int.Parse(match.Groups[1].Value), height = int.Parse(match.Groups[2].Value); return width >= 200 && height >= 200 && width <= 16384 && height <= 16384; }
        public static System.Drawing.Size Validate(string path, bool decode = false) {
            var info = new FileInfo(path);
            // The limit is 64 MiB, i.e. 67,108,864 bytes; empty and missing files are rejected
            // before any decoding.
            if (!info.Exists || info.Length <= 0 || info.Length > 64L * 1024L * 1024L) throw new InvalidDataException("이미지 크기는 1 byte~64MB여야 합니다.");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var image = System.Drawing.Image.FromStream(stream, false, decode)) {
                // The product is taken as long before comparing. Each side may be at most 16384
                // and the area at most 40,000,000, so 8000x5000 passes and 8000x5001 fails.
                if (image.Width > 16384 || image.Height > 16384 || (long)image.Width * image.Height > 40000000L) throw new InvalidDataException("이미지 픽셀 수가 너무 큽니다.");
                // The format comes from the decoded content, so a file named .jpg that holds some
                // other format is rejected here.
                if (!new[] { System.Drawing.Imaging.ImageFormat.Jpeg.Guid, System.Drawing.Imaging.ImageFormat.Png.Guid, System.Drawing.Imaging.ImageFormat.Bmp.Guid }.Contains(image.RawFormat.Guid)) throw new InvalidDataException("JPG·PNG·BMP 이미지만 지원합니다.");
                // With decode false, FromStream is asked not to validate image data, so only the
                // header-based size is returned.
                if (!decode) return image.Size;
                // Copying into a Bitmap and reading one pixel forces the pixel data to be decoded,
                // so corrupt data fails here instead of later.
                using (var bitmap = new System.Drawing.Bitmap(image)) { bitmap.GetPixel(0, 0); return bitmap.Size; }
            }
        }
        public sealed class Candidate { public string Path; public System.Drawing.Size Size; }
        /// <summary>
        /// Walks the tree breadth-first from root and validates every supported file. Files that
        /// fail validation become messages instead of aborting the scan. A missing root gives an
        /// empty list.
        /// </summary>
        public static List<Candidate> Scan(string root, List<string> messages, IEnumerable<string> excludedRootFolders = null) {
            var result = new List<Candidate>(); if (!Directory.Exists(root)) return result;
            // Exclusions compare full paths case-insensitively and apply only to the root's
            // immediate child folders.
            var excluded = new HashSet<string>((excludedRootFolders ?? Enumerable.Empty<string>()).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<string>(); pending.Enqueue(root);
            int folders = 0, files = 0;
            // The budgets are 256 visited folders and 10,000 enumerated files. Every file counts
            // toward the limit, supported or not.
            while (pending.Count > 0 && folders < 256 && files < 10000) {
                string folder = pending.Dequeue(); folders++;
                try {
                    // Reparse-point files are skipped. OutOfMemoryException is caught because GDI+
                    // can raise it for unreadable images.
                    foreach (string path in Directory.EnumerateFiles(folder)) { if (++files > 10000) break; if (!Supported(path)) continue; try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue; result.Add(new Candidate { Path = path, Size = Validate(path) }); } catch (Exception error) when (error is IOException || error is ArgumentException || error is OutOfMemoryException || error is UnauthorizedAccessException) { messages.Add("이미지 제외: " + Path.GetFileName(path) + " · " + error.Message); } }
                    // No child is queued once visited plus queued folders reach 256. "Removed"
                    // folders are skipped at any depth and reparse-point folders are not followed.
                    // An attribute error here ends this folder's child loop and is reported as a
                    // folder failure.
                    foreach (string child in Directory.EnumerateDirectories(folder))
                        if (folders + pending.Count >= 256) break;
                        else if (!Path.GetFileName(child).Equals("Removed", StringComparison.OrdinalIgnoreCase) && !(folder.Equals(root, StringComparison.OrdinalIgnoreCase) && excluded.Contains(Path.GetFullPath(child))) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Enqueue(child);
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { messages.Add("폴더 확인 실패: " + folder + " · " + error.Message); }
            }
            // Added whenever either counter reached its cap, even if nothing more was left to
            // visit.
            if (files >= 10000 || folders >= 256) messages.Add("검색 상한 도달 · 최대 10,000개 파일 / 256개 폴더");
            // Sorting case-insensitively gives a stable order whatever order the file system
            // enumerates in.
            return result.OrderBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Uses the same walk, budgets and exclusions as Scan but does not open images, so it
        /// checks only extension and reparse status.
        /// </summary>
        public static List<string> Paths(string root, List<string> messages, IEnumerable<string> excludedRootFolders = null) {
            var result = new List<string>(); if (!Directory.Exists(root)) return result;
            var excluded = new HashSet<string>((excludedRootFolders ?? Enumerable.Empty<string>()).Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<string>(); pending.Enqueue(root);
            int folders = 0, files = 0;
            while (pending.Count > 0 && folders < 256 && files < 10000) {
                string folder = pending.Dequeue(); folders++;
                try {
                    foreach (string path in Directory.EnumerateFiles(folder)) { if (++files > 10000) break; if (!Supported(path)) continue; try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) result.Add(path); } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { messages.Add("파일 확인 실패: " + Path.GetFileName(path) + " · " + error.Message); } }
                    foreach (string child in Directory.EnumerateDirectories(folder))
                        if (folders + pending.Count >= 256) break;
                        else if (!Path.GetFileName(child).Equals("Removed", StringComparison.OrdinalIgnoreCase) && !(folder.Equals(root, StringComparison.OrdinalIgnoreCase) && excluded.Contains(Path.GetFullPath(child))) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Enqueue(child);
                } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { messages.Add("폴더 확인 실패: " + folder + " · " + error.Message); }
            }
            if (files >= 10000 || folders >= 256) messages.Add("검색 상한 도달 · 최대 10,000개 파일 / 256개 폴더");
            return result.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Lists a single resolution folder without recursion. An invalid group throws before any
        /// path is built from it.
        /// </summary>
        public static List<string> GroupPaths(string root, string group, List<string> messages) {
            if (!ValidGroup(group)) throw new InvalidDataException("해상도 폴더 이름이 올바르지 않습니다: " + group);
            string folder = Path.Combine(root, group);
            var result = new List<string>();
            if (!Directory.Exists(folder)) return result;
            try {
                // Take(10001) bounds enumeration to 10001 entries of any kind. The cap message
                // appears only once 10000 supported files have been collected.
                foreach (string path in Directory.EnumerateFiles(folder).Take(10001)) {
                    if (result.Count >= 10000) { messages.Add("해상도 폴더 검색 상한 도달 · " + group + " · 최대 10,000개 파일"); break; }
                    if (!Supported(path)) continue;
                    try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) result.Add(path); }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { messages.Add("파일 확인 실패: " + Path.GetFileName(path) + " · " + error.Message); }
                }
            } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { messages.Add("해상도 폴더 확인 실패: " + folder + " · " + error.Message); }
            return result.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        public static List<string> Candidates(string root, string group, List<string> messages) {
            // Runs a full Scan and keeps images whose header size exactly matches the group. For
            // example, "1920x1080" keeps only 1920 by 1080 images, and "Default" keeps all of
            // them.
            return Scan(root, messages).Where(p => group == "Default" || group == p.Size.Width + "x" + p.Size.Height).Select(p => p.Path).ToList();
        }
        /// <summary>
        /// Works on a copy, so the caller's list is never reordered.
        /// </summary>
        public static List<string> Order(List<string> candidates, string selection, string last, string fixedFile, Random random) {
            var list = new List<string>(candidates);
            // Matches on file name only, case-insensitively, so equally named files in different
            // folders are all returned; no match gives an empty list.
            if (selection == "Fixed") return list.Where(p => Path.GetFileName(p).Equals(fixedFile, StringComparison.OrdinalIgnoreCase)).ToList();
            if (selection == "Sequential") {
                int index = list.FindIndex(p => string.Equals(p, last, StringComparison.OrdinalIgnoreCase));
                // Rotates the list to start after last. For [a,b,c] with last b the result is
                // [c,a,b]; if last is absent the order is unchanged.
                return index >= 0 ? list.Skip(index + 1).Concat(list.Take(index + 1)).ToList() : list;
            }
            // Any other selection value shuffles with Fisher–Yates, picking j in 0..i. A list of 0
            // or 1 items is left as is.
            for (int i = list.Count - 1; i > 0; i--) { int j = random.Next(i + 1); string t = list[i]; list[i] = list[j]; list[j] = t; }
            // Moves the previous pick to the end, so shuffled [b,a,c] with last a becomes [b,c,a].
            return list.Where(p => !string.Equals(p, last, StringComparison.OrdinalIgnoreCase)).Concat(list.Where(p => string.Equals(p, last, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    public sealed class RunResult {
        public int Applied, Kept;
        public List<string> Messages = new List<string>();
        /// <summary>
        /// The first line holds both counts and each message follows on its own line; with no
        /// messages the text ends in a newline.
        /// </summary>
        public override string ToString() { return "적용 " + Applied + "대 · 유지 " + Kept + "대" + Environment.NewLine + string.Join(Environment.NewLine, Messages); }
    }
}
