using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NCoverExplorer.Core.Utilities
{
    /// <summary>
    /// Allows receiving external commands through a Windows message pump using WM_COPYDATA;
    /// All of the input is through static methods, and an instance of this class is never actually instantiated.
    /// </summary>
    public sealed class RemoteController
    {
        /// <summary>
        /// Field order must match the native WM_COPYDATA payload; Padding fills the first
        /// pointer-sized slot and is zero when sending.
        /// </summary>
        private struct CopyDataStruct
        {
            public IntPtr Padding;
            public int Size;
            public IntPtr Buffer;
        }

        private const short WM_COPYDATA = 0x004A;

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern bool SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref CopyDataStruct lParam);

        [CoverageExclude]
        private RemoteController() { }


        public static string Receive(Message m)
        {
            CopyDataStruct copyDataMessage = (CopyDataStruct)
                m.GetLParam(typeof(CopyDataStruct));
            // Size is a byte count; e.g. 6 bytes decode as UTF-16 to 3 characters.
            byte[] data = new byte[copyDataMessage.Size];

            // Copied out at once because the buffer belongs to the sender.
            Marshal.Copy(copyDataMessage.Buffer, data, 0, copyDataMessage.Size);

            return Encoding.Unicode.GetString(data);
        }

        public static bool Send(IntPtr intPtr, string message)
        {
            // Communication will proceed only if there is an open window
            if (intPtr != IntPtr.Zero)
            {
                char[] data = message.ToCharArray();
                CopyDataStruct copyDataMessage = new CopyDataStruct();

                copyDataMessage.Padding = IntPtr.Zero;
                // Two bytes per UTF-16 char: "abc" gives Size 6.
                copyDataMessage.Size = data.Length * 2;
                copyDataMessage.Buffer = Marshal.AllocHGlobal(copyDataMessage.Size);

                // This overload counts chars, not bytes, so data.Length copies all 6 bytes for
                // "abc".
                Marshal.Copy(data, 0, copyDataMessage.Buffer, data.Length);

                bool sendResult = SendMessage(intPtr, WM_COPYDATA,
                    IntPtr.Zero, ref copyDataMessage);

                // SendMessage returns only after the receiver handles the message, so the buffer
                // can be freed only after it.
                Marshal.FreeHGlobal(copyDataMessage.Buffer);

                return sendResult;
            }
            else
            {
                return false;
            }
        }
    }
}
