/*
 * Collects keyboard INPUT entries in call order. Each Add method returns the builder so calls can
 * be chained, and ToArray hands a copy of the entries to InputSims.SendSimulatedInput.
 */
using System.Collections.Generic;

namespace MIRIVO.Bg.SmartCamera.Model.Vkey
{
    /// <summary>
    /// Builds a sequence of key presses for SendInput.
    /// </summary>
    public class InputBuilder
    {
        /// <summary>
        /// user32's INPUT_KEYBOARD: tells SendInput to read the entry's union as a KEYBDINPUT.
        /// </summary>
        private const uint _inputKeyboard = 1;
        internal const uint KeyEventExtendedKey = 0x0001;
        /// <summary>
        /// An entry without this flag is a key press; with it, the entry is a release.
        /// </summary>
        internal const uint KeyEventKeyUp = 0x0002;
        private readonly List<INPUT> _inputs = new List<INPUT>();

        public InputBuilder AddKeyDown(VirtualKeyCode key)
        {
            return AddKey(key, 0);
        }

        public InputBuilder AddKeyUp(VirtualKeyCode key)
        {
            return AddKey(key, KeyEventKeyUp);
        }

        public INPUT[] ToArray()
        {
            return _inputs.ToArray();
        }

        internal InputBuilder AddKey(VirtualKeyCode key, uint flags)
        {
            // Only the key code and flags are set. Scan, Time and ExtraInfo stay zero, and a zero
            // Time lets the system stamp the event itself.
            _inputs.Add(new INPUT { Type = _inputKeyboard, Keyboard = new KEYBDINPUT { KeyCode = (ushort)key, Flags = flags } });
            return this;
        }
    }
}
