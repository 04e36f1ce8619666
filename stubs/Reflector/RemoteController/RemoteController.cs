// Stand-in for .NET Reflector's remote-control client: the members that the add-in calls. Each
// call sends the running Reflector's main window one WM_COPYDATA message, "<command>\n<argument>".
namespace Reflector {
    using System;
    using System.Runtime.InteropServices;

    public class RemoteController {
        const int WM_COPYDATA = 0x004A;
        readonly IntPtr hWnd;

        public RemoteController(IntPtr hWnd) {
            this.hWnd = hWnd;
        }

        public void LoadAssembly(string fileName) { send("LoadAssembly", fileName); }
        public void UnloadAssembly(string fileName) { send("UnloadAssembly", fileName); }
        public void SelectTypeDeclaration(string value) { send("SelectTypeDeclaration", value); }
        public void SelectMethodDeclaration(string value) { send("SelectMethodDeclaration", value); }
        public void SelectPropertyDeclaration(string value) { send("SelectPropertyDeclaration", value); }
        public void SelectEventDeclaration(string value) { send("SelectEventDeclaration", value); }
        public void SelectFieldDeclaration(string value) { send("SelectFieldDeclaration", value); }

        void send(string command, string argument) {
            string text = command + "\n" + argument;
            IntPtr data = Marshal.StringToHGlobalUni(text);
            try {
                var copyData = new CopyDataStruct { Data = IntPtr.Zero, Length = (text.Length + 1) * 2, Buffer = data };
                SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref copyData);
            } finally {
                Marshal.FreeHGlobal(data);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct CopyDataStruct {
            public IntPtr Data;
            public int Length;
            public IntPtr Buffer;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);
    }
}
