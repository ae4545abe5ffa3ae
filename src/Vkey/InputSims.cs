using System.Runtime.InteropServices;

namespace MIRIVO.Bg.SmartCamera.Model.Vkey
{
    /// <summary>
    /// Sends key presses to the window in front, through user32's SendInput.
    /// </summary>
    public class InputSims
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, INPUT[] inputs, int size);

        /// <summary>
        /// Presses and releases an extended key, such as an arrow or a media key.
        /// </summary>
        public void SendExtendedKey(VirtualKeyCode key)
        {
            SendSimulatedInput(new InputBuilder()
                .AddKey(key, InputBuilder.KeyEventExtendedKey)
                .AddKey(key, InputBuilder.KeyEventExtendedKey | InputBuilder.KeyEventKeyUp)
                .ToArray());
        }

        public void SendSimulatedInput(INPUT[] inputs)
        {
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        }
    }
}
