using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace SnowLyricsApp
{
    internal static class Program
    {
        /// <summary>
        /// 单实例：第二次启动只广播 WM_SHOW_SETTINGS，让已运行的浮窗打开设置窗口后退出。
        /// 首次运行（还没有 config.json）时同时打开设置窗口。
        /// </summary>
        [STAThread]
        private static void Main()
        {
            bool created;
            using (var mutex = new Mutex(true, "SnowLyrics_SingleInstance_v3", out created))
            {
                if (!created)
                {
                    Win32Helper.PostMessage(Win32Helper.HWND_BROADCAST, Win32Helper.WM_SHOW_SETTINGS, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                bool firstRun = !File.Exists(AppConfig.DefaultPath);
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                var window = new SnowLyricsWindow(AppConfig.Load(AppConfig.DefaultPath));
                window.Show();
                if (firstRun) window.ShowSettings();
                app.Run();
            }
        }
    }
}
