// Stand-in for the Windows shell's desktop wallpaper object (COM class DesktopWallpaper), compiled
// in place of src/DesktopWallpaper.cs where the platform is not Windows. Monitors come from
// Screen.AllScreens; each wallpaper set is kept for GetWallpaper and appended to
// <LocalApplicationData>/TorvaRix/DeskTop/wallpaper-stand-in.txt, so a run's result can be read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorvaRix.DeskTop
{
    internal class DesktopWallpaper : IDesktopWallpaper
    {
        private static readonly Dictionary<string, string> wallpapers = new Dictionary<string, string>();
        private int position = 4;
        private static Screen Screen(string monitorID)
        {
            Screen screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == monitorID);
            if (screen == null) throw new ArgumentException("알 수 없는 모니터: " + monitorID);
            return screen;
        }
        public void SetWallpaper(string monitorID, string wallpaper)
        {
            Screen(monitorID);
            if (!File.Exists(wallpaper)) throw new FileNotFoundException("바탕화면 이미지가 없습니다.", wallpaper);
            lock (wallpapers) wallpapers[monitorID] = wallpaper;
            string record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaRix", "DeskTop", "wallpaper-stand-in.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(record));
            File.AppendAllText(record, DateTimeOffset.Now.ToString("o") + "\t" + monitorID + "\t" + position + "\t" + wallpaper + Environment.NewLine);
        }
        public string GetWallpaper(string monitorID) { string path; lock (wallpapers) wallpapers.TryGetValue(monitorID, out path); return path ?? ""; }
        public string GetMonitorDevicePathAt(uint monitorIndex) { return System.Windows.Forms.Screen.AllScreens[monitorIndex].DeviceName; }
        public uint GetMonitorDevicePathCount() { return (uint)System.Windows.Forms.Screen.AllScreens.Length; }
        public Rect GetMonitorRECT(string monitorID)
        {
            var b = Screen(monitorID).Bounds;
            return new Rect { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
        }
        /// <summary>
        /// Ignores the colour here, unlike the Windows shell object, which sets the desktop
        /// background colour; GetBackgroundColor always gives 0.
        /// </summary>
        public void SetBackgroundColor(uint color) { }
        public uint GetBackgroundColor() { return 0; }
        /// <summary>
        /// Only stored for the record file here; the shell object applies it to every monitor's
        /// wallpaper.
        /// </summary>
        public void SetPosition(int position) { this.position = position; }
    }
}
