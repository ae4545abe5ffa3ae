using System;
using System.Runtime.InteropServices;

namespace MIRIVO.Bg.SmartCamera.Model.Vkey
{
    /// <summary>
    /// user32's INPUT, for keyboard input. The union in it is as large as its mouse member,
    /// 8 bytes more than KEYBDINPUT, hence the padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint Type;
        public KEYBDINPUT Keyboard;
        private uint _padding1;
        private uint _padding2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort KeyCode;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }
}
