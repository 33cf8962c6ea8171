using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// Lists the monitors and sets one monitor's wallpaper. Engine runs through this, so tests can
    /// pass a fake.
    /// </summary>
    public interface IWallpaper : IDisposable
    {
        List<MonitorInfo> Monitors();
        void Apply(string id, string path, string position);
    }

    /// <summary>
    /// The Windows wallpaper service stayed unavailable after retries with the same image.
    /// </summary>
    public sealed class WallpaperServiceUnavailableException : Exception
    {
        public WallpaperServiceUnavailableException(string message, Exception inner) : base(message, inner) { }
    }

    public static class WallpaperStability
    {
        /// <summary>
        /// Applies once, then sleeps one stable window and reads back. A read of another path
        /// applies again and restarts the window. Returns the number of applies once the expected
        /// path held for a whole window, and throws IOException when timeout passes first.
        /// </summary>
        public static int Ensure(string expected, Func<string> read, Action apply, TimeSpan stable, TimeSpan timeout, Func<DateTime> now, Action<int> sleep)
        {
            DateTime start = now(); apply(); int applies = 1;
            while (now() - start < timeout)
            {
                sleep((int)stable.TotalMilliseconds);
                if (string.Equals(read(), expected, StringComparison.OrdinalIgnoreCase)) return applies;
                apply(); applies++;
            }
            throw new IOException("바탕화면이 " + (int)timeout.TotalSeconds + "초 안에 안정되지 않았습니다. 적용 " + applies + "회");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The shell's desktop wallpaper object, with its methods in vtable order up to SetPosition.
    /// </summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint monitorIndex);
        uint GetMonitorDevicePathCount();
        Rect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(int position);
    }

    /// <summary>
    /// Drives the shell's DesktopWallpaper object. Create it on an STA thread.
    /// </summary>
    public sealed class WindowsWallpaper : IWallpaper
    {
        private readonly IDesktopWallpaper shell = (IDesktopWallpaper)new DesktopWallpaper();
        /// <summary>
        /// Applies made by the last Apply until the wallpaper held for the stable window.
        /// </summary>
        public int LastVerificationAttempts { get; private set; }
        /// <summary>
        /// Monitors with an empty rectangle are left out. The one starting at 0,0 is primary.
        /// </summary>
        public List<MonitorInfo> Monitors()
        {
            var result = new List<MonitorInfo>();
            for (uint i = 0, count = shell.GetMonitorDevicePathCount(); i < count; i++)
            {
                string id = shell.GetMonitorDevicePathAt(i); Rect r = shell.GetMonitorRECT(id);
                if (r.Right > r.Left && r.Bottom > r.Top) result.Add(new MonitorInfo { Id = id, Bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom), Primary = r.Left == 0 && r.Top == 0 });
            }
            return result;
        }
        /// <summary>
        /// An unavailable RPC server is retried up to 3 times with the same image, 2 seconds apart.
        /// </summary>
        public void Apply(string id, string path, string position)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    shell.SetPosition(new Dictionary<string, int> { { "Center", 0 }, { "Stretch", 2 }, { "Fit", 3 }, { "Fill", 4 } }[position]);
                    LastVerificationAttempts = WallpaperStability.Ensure(path, () => shell.GetWallpaper(id), () => shell.SetWallpaper(id, path), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(30), () => DateTime.UtcNow, Thread.Sleep);
                    return;
                }
                catch (Exception ex) when (IsRpcUnavailable(ex))
                {
                    if (attempt >= 3) throw new WallpaperServiceUnavailableException("Windows 바탕화면 서비스가 " + attempt + "회 시도 동안 준비되지 않았습니다.", ex);
                    Thread.Sleep(2000);
                }
            }
        }
        /// <summary>
        /// True when ex or any inner exception is a COMException with HRESULT 0x800706BA.
        /// </summary>
        public static bool IsRpcUnavailable(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException) if (ex is COMException && ex.HResult == unchecked((int)0x800706BA)) return true;
            return false;
        }
        public void Dispose() { if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell); }
    }
}
