using System.Runtime.InteropServices;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// The Windows shell's desktop wallpaper COM class; WindowsWallpaper uses it as
    /// IDesktopWallpaper.
    /// </summary>
    [ComImport, Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
    internal class DesktopWallpaper { }
}
