/*
 * Sets a wallpaper on each connected monitor from the current theme's images, and remembers the
 * last choice per monitor in state.json under the local directory. Run reads that state and
 * filters the monitors. It then builds candidate lists lazily: once for each resolution group, and
 * once for all theme images. For each monitor it tries candidates in order, copies each one into a
 * cache named by content hash, and applies it through IWallpaper. A failing candidate only moves
 * on to the next one, but WallpaperServiceUnavailableException ends the run and keeps the
 * remaining wallpapers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TorvaRix.DeskTop
{
    public sealed class Engine
    {
        private readonly Random random;
        /// <summary>
        /// Shuffling for Random ordering comes from this instance, so a caller can supply its own
        /// generator; otherwise a fresh one is created.
        /// </summary>
        public Engine(Random random = null) { this.random = random ?? new Random(); }
        /// <summary>
        /// Checks the two marker paths in order with the supplied predicate and returns a message
        /// saying restricted mode leaves the desktop unchanged, or null when neither exists.
        /// </summary>
        public static string BlockReason(Func<string, bool> exists)
        {
            if (exists(@"S:\SuperFlag.exe")) return @"S:\SuperFlag.exe 존재 · 제한 모드에서는 바탕화면을 변경하지 않습니다.";
            if (exists(@"C:\$DsVolumeData\DsShot.bin")) return @"C:\$DsVolumeData\DsShot.bin 존재 · 제한 모드에서는 바탕화면을 변경하지 않습니다.";
            return null;
        }
        /// <summary>
        /// With dryRun, the first candidate that passes validation is reported but not cached or
        /// applied, and state is never saved.
        /// </summary>
        public RunResult Run(Settings cfg, string settingsDirectory, string localDirectory, IWallpaper wallpaper, bool dryRun)
        {
            cfg.Validate(); var result = new RunResult(); string root = Storage.ImagesRoot(cfg, settingsDirectory);
            string statePath = Path.Combine(localDirectory, "state.json"); SeatState state;
            // A missing state file starts empty; an unreadable one is replaced by empty state with
            // a message instead of aborting the run.
            try { state = File.Exists(statePath) ? Storage.Read<SeatState>(statePath) : new SeatState(); if (state.Monitors == null) state.Monitors = new Dictionary<string, LastChoice>(); }
            catch { state = new SeatState(); result.Messages.Add("선택 기록을 읽을 수 없어 새로 시작합니다."); }
            // PrimaryOnly keeps only primary monitors; if nothing remains there is nothing to
            // apply to, so this throws.
            var monitors = wallpaper.Monitors().Where(m => !cfg.PrimaryOnly || m.Primary).ToList(); if (monitors.Count == 0) throw new InvalidOperationException("사용 중인 모니터를 찾을 수 없습니다.");
            // Relative exclusions resolve against the settings directory, and candidates are
            // compared as full paths ignoring case, so either spelling of the same file matches.
            var excluded = new HashSet<string>(cfg.ExcludedImages.Select(p => Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(settingsDirectory, p))), StringComparer.OrdinalIgnoreCase);
            var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); List<string> allPaths = null; string themeRoot = Storage.ThemeImagesRoot(cfg, settingsDirectory);
            // Only the Custom theme passes its root's Game and Seasons folders to Images.Paths as
            // reserved; other themes pass null.
            string[] reserved = cfg.Theme == "Custom" ? new[] { Path.Combine(root, "Game"), Path.Combine(root, "Seasons") } : null;
            // Each resolution's filtered list is built once and cached in groups, so monitors that
            // share a resolution reuse it.
            Func<string, List<string>> groupPaths = res => { List<string> list; if (!groups.TryGetValue(res, out list)) { list = Images.GroupPaths(themeRoot, res, result.Messages).Where(p => !excluded.Contains(Path.GetFullPath(p))).ToList(); groups[res] = list; } return list; };
            // The all-images list is built on first use only, which happens only when a monitor
            // reaches the fallback scope.
            Func<List<string>> allImages = () => allPaths ?? (allPaths = Images.Paths(themeRoot, result.Messages, reserved).Where(p => !excluded.Contains(Path.GetFullPath(p))).ToList());
            result.Messages.Add("테마: " + cfg.ThemeKey + " · 이미지 폴더: " + themeRoot + " · 빠른 해상도 폴더 선택");
            for (int m = 0; m < monitors.Count; m++)
            {
                // The key hashes monitor id, resolution and theme key, e.g. "id|1920x1080|Custom",
                // so a new resolution or theme starts with no history.
                var monitor = monitors[m]; string key = Storage.Hash(monitor.Id + "|" + monitor.Resolution + "|" + cfg.ThemeKey); state.Monitors.TryGetValue(key, out LastChoice last);
                bool applied = false, unavailable = false; var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string fixedName; cfg.FixedImages.TryGetValue(cfg.FixedKey(monitor.Resolution), out fixedName);
                var candidates = Images.Order(groupPaths(monitor.Resolution), cfg.Selection, last == null ? null : last.Source, fixedName, random);
                // In Fixed mode a random ordering of the same group is appended and duplicates
                // removed, so other images are still tried if the fixed one fails.
                if (cfg.Selection == "Fixed") candidates = candidates.Concat(Images.Order(groupPaths(monitor.Resolution), "Random", last == null ? null : last.Source, null, random)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Scope 0 is the monitor's resolution folder and scope 1 is every theme image; the
                // loop ends once an image is applied or the service is unavailable.
                for (int scope = 0; scope < 2 && !applied && !unavailable; scope++)
                {
                    IEnumerable<string> scoped = scope == 0 ? candidates : Images.Order(allImages(), "Random", last == null ? null : last.Source, null, random);
                    if (scope == 1) result.Messages.Add(monitor + " · 해상도 폴더 이미지가 없거나 사용할 수 없어 전체 파일명 목록에서 무작위 선택");
                    foreach (string source in scoped)
                    {
                        // Skips sources that already failed in scope 0 when they reappear in scope
                        // 1.
                        if (!attempted.Add(source)) continue;
                        try
                        {
                            // Only scope 0 demands the monitor's exact size, since its folder name
                            // promises it; fallback images may be any size.
                            Size? expected = scope == 0 ? new Size(monitor.Bounds.Width, monitor.Bounds.Height) : (Size?)null;
                            if (dryRun)
                            {
                                var actualSize = Images.Validate(source, true);
                                if (expected != null && actualSize != expected.Value) throw new InvalidDataException("폴더명과 실제 이미지 해상도가 다릅니다: " + actualSize.Width + "x" + actualSize.Height);
                                result.Messages.Add(monitor + " → " + source + " (진단 전용 · 변경 안 함)"); applied = true; break;
                            }
                            // Cache throws on an oversized file or a size mismatch; the general
                            // catch below logs it and tries the next candidate.
                            string cache = Cache(source, Path.Combine(localDirectory, "Cache"), expected);
                            // State for this monitor changes only after Apply returns without
                            // throwing.
                            wallpaper.Apply(monitor.Id, cache, cfg.Position); state.Monitors[key] = new LastChoice { Source = source, Cache = cache }; result.Applied++;
                            result.Messages.Add(monitor + " → 원본 " + source + " · 적용 캐시 " + cache + (wallpaper is WindowsWallpaper windows ? " · Windows 안정 확인 8초 · 적용 " + windows.LastVerificationAttempts + "회" : ""));
                            applied = true; break;
                        }
                        catch (WallpaperServiceUnavailableException ex) { result.Messages.Add(monitor + " · " + ex.Message + " 같은 이미지로만 재시도했으며 다른 이미지는 열지 않았습니다."); unavailable = true; break; }
                        catch (Exception ex) { result.Messages.Add("적용 실패: " + Path.GetFileName(source) + " · " + ex.Message); }
                    }
                }
                // This monitor and all later ones count as kept, e.g. 3 monitors failing at m = 1
                // add 2 to Kept.
                if (unavailable) { result.Kept += monitors.Count - m; if (monitors.Count - m > 1) result.Messages.Add("나머지 모니터도 Windows 바탕화면 서비스 준비 실패로 기존 바탕화면 유지"); break; }
                if (!applied) { result.Kept++; result.Messages.Add(monitor + " · 유효한 후보가 없어 기존 바탕화면 유지"); }
            }
            // A failed save does not undo wallpapers already applied; it is only reported.
            if (!dryRun && result.Applied > 0) { try { Storage.Write(statePath, state); } catch (Exception ex) { result.Messages.Add("적용 완료, 선택 기록 저장 실패: " + ex.Message); } }
            return result;
        }
        /// <summary>
        /// Returns a cache path named by the SHA-256 hex of the copied bytes plus the lowercased
        /// source extension, so identical content maps to one file.
        /// </summary>
        private static string Cache(string source, string directory, Size? expected = null)
        {
            // A GUID name opened with CreateNew keeps concurrent copies from sharing a temporary
            // file.
            Directory.CreateDirectory(directory); string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // Files over 67108864 bytes (64 MiB) are rejected. The copy is flushed to disk and
            // validated before hashing. An existing file with the same hash is reused, and a
            // differing one is replaced; in both cases the finally block removes any leftover
            // temporary file.
            try { using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (input.Length > 67108864L) throw new IOException("이미지가 너무 큽니다."); input.CopyTo(output); output.Flush(true); } Size cachedSize = Images.Validate(temporary, true); if (expected != null && cachedSize != expected.Value) throw new InvalidDataException("폴더명과 실제 이미지 해상도가 다릅니다: " + cachedSize.Width + "x" + cachedSize.Height); string hash; using (SHA256 hasher = SHA256.Create()) using (FileStream verify = File.OpenRead(temporary)) hash = BitConverter.ToString(hasher.ComputeHash(verify)).Replace("-", ""); var final = Path.Combine(directory, hash + Path.GetExtension(source).ToLowerInvariant()); if (!File.Exists(final)) File.Move(temporary, final); else { string existing; using (SHA256 hasher = SHA256.Create()) using (FileStream read = File.OpenRead(final)) existing = BitConverter.ToString(hasher.ComputeHash(read)).Replace("-", ""); if (existing != hash) File.Replace(temporary, final, null); } return final; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
