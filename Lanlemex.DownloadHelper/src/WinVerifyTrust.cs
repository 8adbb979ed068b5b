using System;
using System.Runtime.InteropServices;

namespace Lanlemex.DownloadHelper
{
    /// <summary>Windows' Authenticode check of one file (WinVerifyTrust, no UI, chain revocation checked).</summary>
    static class WinVerifyTrust
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr Handle; public IntPtr Subject; }

        [StructLayout(LayoutKind.Sequential)]
        struct Data
        {
            public uint Size; public IntPtr Policy; public IntPtr Sip; public uint Ui; public uint Revocation; public uint Choice;
            public IntPtr File; public uint StateAction; public IntPtr State; public IntPtr Url; public uint Flags; public uint Context;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        static extern int Call(IntPtr hwnd, ref Guid action, ref Data data);

        public static bool Verify(string path)
        {
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            var file = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path };
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(file, pointer, false);
                // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE, WTD_REVOCATION_CHECK_CHAIN.
                var data = new Data { Size = (uint)Marshal.SizeOf<Data>(), Ui = 2, Revocation = 0, Choice = 1, File = pointer, Flags = 0x40 };
                return Call(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure<FileInfo>(pointer);
                Marshal.FreeHGlobal(pointer);
            }
        }
    }
}
