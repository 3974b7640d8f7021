using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MpvNet
{
    /// <summary>The player: libmpv drawing into the player window.</summary>
    public class Player
    {
        const string Lib = "libmpv-2.dll";
        const int EventShutdown = 1, EventPropertyChange = 22, FormatFlag = 3;

        [DllImport(Lib)] static extern IntPtr mpv_create();
        [DllImport(Lib)] static extern int mpv_initialize(IntPtr ctx);
        [DllImport(Lib)] static extern int mpv_set_option_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);
        [DllImport(Lib)] static extern int mpv_command(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPUTF8Str)] string?[] args);
        [DllImport(Lib)] static extern int mpv_observe_property(IntPtr ctx, ulong id, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);
        [DllImport(Lib)] static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);
        [DllImport(Lib)] static extern void mpv_terminate_destroy(IntPtr ctx);
        [DllImport("libc")] static extern int fcntl(int fd, int cmd);
        [DllImport("libc")] static extern int open(string path, int flags);

        IntPtr _ctx;
        Thread? _events;

        /// <summary>Starts mpv in the given window; idleChanged gets mpv's idle-active on mpv's thread.</summary>
        public void Init(IntPtr wid, Action<bool> idleChanged)
        {
            var ctx = mpv_create();
            mpv_set_option_string(ctx, "wid", wid.ToInt64().ToString());
            mpv_set_option_string(ctx, "idle", "yes");
            mpv_initialize(ctx);
            mpv_observe_property(ctx, 0, "idle-active", FormatFlag);
            _ctx = ctx;
            _events = new Thread(() =>
            {
                while (true)
                {
                    var ev = mpv_wait_event(ctx, -1);
                    int id = Marshal.ReadInt32(ev);
                    if (id == EventShutdown) break;
                    if (id != EventPropertyChange) continue;
                    // mpv_event.data at 16 points to mpv_event_property { name, format, data }
                    var prop = Marshal.ReadIntPtr(ev, 16);
                    if (Marshal.ReadInt32(prop, IntPtr.Size) != FormatFlag) continue;
                    bool idle = Marshal.ReadInt32(Marshal.ReadIntPtr(prop, 2 * IntPtr.Size)) != 0;
                    // Without a GPU, libmpv's probe of its displayvk context closes fd 0, which Mono still
                    // holds as stdin: the next file Mono opened would get fd 0 and abort the runtime.
                    // Once idle, mpv's video output is gone, so fd 0 is taken back.
                    if (idle && Environment.OSVersion.Platform == PlatformID.Unix && fcntl(0, 1) == -1)
                        open("/dev/null", 0);
                    idleChanged(idle);
                }
                mpv_terminate_destroy(ctx);
            }) { IsBackground = true };
            _events.Start();
        }

        /// <summary>Plays the files: unless appending, the first replaces what plays; with play,
        /// appended files start when nothing plays. Each is recorded first in the recent files.</summary>
        public void LoadFiles(string[] files, bool play, bool append)
        {
            var recent = Global.App.Settings.RecentFiles;
            foreach (var file in files)
            {
                recent.Remove(file);
                recent.Insert(0, file);
            }
            // saved before mpv starts its video output, which may close fd 0 (see Init)
            Global.App.Settings.Save();
            for (int i = 0; i < files.Length; i++)
                mpv_command(_ctx, new[] { "loadfile", files[i], i == 0 && !append ? "replace" : play ? "append-play" : "append", null });
        }

        /// <summary>Quits mpv and waits until it is gone, so that the program can exit.</summary>
        public void Destroy()
        {
            mpv_command(_ctx, new[] { "quit", null });
            _events?.Join();
        }
    }
}
