/*
 * Copies images into the current theme's image folder, under a subfolder named by pixel size "WxH"
 * or "Default". CopyFolder walks a source tree depth first through SourceFiles and sends each
 * supported file through Copy. It counts imported and skipped files and records errors per file or
 * folder instead of stopping. A source inside the destination root is refused, and any subtree
 * inside it is skipped, so imported files are never read back in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// Skipped counts files already at their target, LastGroup is the group folder of the latest
    /// copy, and each entry in Errors starts with a path relative to the source root.
    /// </summary>
    internal sealed class FolderImportResult
    {
        internal int Imported, Skipped; internal string LastGroup;
        internal readonly List<string> Errors = new List<string>();
    }

    internal static class ImageImport
    {
        /// <summary>
        /// Returns the new path, or null when the source already is its target; e.g. a 1920x1080
        /// image goes to the theme root's 1920x1080 folder.
        /// </summary>
        internal static string Copy(Settings settings, string directory, string source, bool useDefault)
        {
            source = Path.GetFullPath(source); Size size = Images.Validate(source, true); string group = useDefault ? "Default" : size.Width + "x" + size.Height;
            // A group that Images.ValidGroup rejects, such as an unsupported size, ends the import
            // with an IOException.
            if (!Images.ValidGroup(group)) throw new IOException("지원하지 않는 이미지 해상도");
            string folder = Path.Combine(Storage.ThemeImagesRoot(settings, directory), group);
            string target = Path.GetFullPath(Path.Combine(folder, Path.GetFileName(source)));
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return null;
            Directory.CreateDirectory(folder);
            // On a name collision, a GUID suffix is added instead of overwriting.
            if (File.Exists(target)) target = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
            string temporary = Path.Combine(folder, ".import-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Copying to a temporary name and then moving means the target only appears once
            // complete; if either step fails, finally deletes the partial file.
            try { File.Copy(source, temporary, false); File.Move(temporary, target); return target; }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        internal static FolderImportResult CopyFolder(Settings settings, string directory, string sourceDirectory)
        {
            var result = new FolderImportResult();
            // Trailing separators are trimmed so root comparisons match regardless of how the path
            // was typed.
            string sourceRoot = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(sourceRoot)) throw new DirectoryNotFoundException("가져올 원본 폴더를 찾을 수 없습니다: " + sourceRoot);
            string destinationRoot = Path.GetFullPath(Storage.ThemeImagesRoot(settings, directory)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Refuses a source that is the destination or lies inside it.
            if (IsSameOrChild(sourceRoot, destinationRoot)) throw new IOException("현재 테마의 이미지 저장 폴더 내부는 원본 폴더로 선택할 수 없습니다.");
            // SourceFiles is lazy, so folder errors land in result.Errors interleaved with copy
            // errors.
            foreach (string path in SourceFiles(sourceRoot, destinationRoot, result.Errors))
            {
                try
                {
                    string copied = Copy(settings, directory, path, false);
                    if (copied == null) result.Skipped++;
                    else { result.Imported++; result.LastGroup = Path.GetFileName(Path.GetDirectoryName(copied)); }
                }
                catch (Exception ex) { result.Errors.Add(Relative(sourceRoot, path) + ": " + ex.Message); }
            }
            return result;
        }
        /// <summary>
        /// Iterative depth-first walk with a stack. Unreadable folders are logged and skipped, and
        /// reparse points are not descended, so junction or link cycles cannot loop.
        /// </summary>
        private static IEnumerable<string> SourceFiles(string sourceRoot, string destinationRoot, List<string> errors)
        {
            var pending = new Stack<string>();
            pending.Push(sourceRoot);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                if (IsSameOrChild(current, destinationRoot)) continue;
                string[] files;
                try { files = Directory.GetFiles(current).Where(Images.Supported).ToArray(); }
                catch (Exception ex) { errors.Add(Relative(sourceRoot, current) + ": 폴더 읽기 실패 · " + ex.Message); continue; }
                // Files of the current folder are yielded before its child folders are listed.
                foreach (string file in files) yield return file;
                string[] children;
                try { children = Directory.GetDirectories(current); }
                catch (Exception ex) { errors.Add(Relative(sourceRoot, current) + ": 하위 폴더 읽기 실패 · " + ex.Message); continue; }
                foreach (string child in children)
                {
                    try { if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child); }
                    catch (Exception ex) { errors.Add(Relative(sourceRoot, child) + ": 폴더 확인 실패 · " + ex.Message); }
                }
            }
        }
        private static bool IsSameOrChild(string path, string parent)
        {
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending a separator keeps a sibling such as C:\Images2 from counting as inside
            // C:\Images.
            return path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        private static string Relative(string root, string path)
        {
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Paths outside root come back unchanged.
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length) : path;
        }
    }
}
