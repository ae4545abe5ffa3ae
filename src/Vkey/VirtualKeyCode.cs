/*
 * Windows virtual-key codes that the module sends, where MENU is the Alt key. The ushort base
 * matches KEYBDINPUT.KeyCode, so InputBuilder's cast loses nothing.
 */
namespace MIRIVO.Bg.SmartCamera.Model.Vkey
{
    /// <summary>
    /// Windows virtual-key codes.
    /// </summary>
    public enum VirtualKeyCode : ushort
    {
        SHIFT = 0x10,
        CONTROL = 0x11,
        MENU = 0x12,
        LEFT = 0x25,
        RIGHT = 0x27,
        VK_5 = 0x35,
        VK_A = 0x41,
        VK_M = 0x4D,
        MEDIA_PLAY_PAUSE = 0xB3
    }
}
