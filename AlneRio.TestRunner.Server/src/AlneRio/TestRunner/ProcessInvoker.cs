using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace AlneRio.TestRunner {
    /// <summary>
    /// The start info of a runner host process (AlneRio.TestRunner.Host.exe, or its 32-bit build
    /// AlneRio.TestRunner.Host.x86.exe, beside this assembly) that calls a static method, public
    /// or not, with string arguments. The arguments are base64 text, or "-" for null; configFile,
    /// when given, is saved to a temporary file that becomes the host's configuration file and is
    /// deleted on Dispose.
    /// </summary>
    public class ProcessInvoker : IDisposable {
        readonly string configPath;

        public ProcessInvoker(bool is32Bit, XmlDocument configFile, MethodInfo method, object[] args) {
            string directory = Path.GetDirectoryName(new Uri(typeof(ProcessInvoker).Assembly.EscapedCodeBase).LocalPath);
            string host = Path.Combine(directory, is32Bit ? "AlneRio.TestRunner.Host.x86.exe" : "AlneRio.TestRunner.Host.exe");
            if (configFile != null) {
                configPath = Path.GetTempFileName();
                configFile.Save(configPath);
            }
            var arguments = new[] { configPath, method.DeclaringType.Assembly.Location, method.DeclaringType.FullName, method.Name }
                .Concat(args.Select(arg => (string)arg));
            StartInfo = new ProcessStartInfo(host, string.Join(" ", arguments.Select(encode)));
        }

        public ProcessStartInfo StartInfo { get; }

        static string encode(string text) {
            return text == null ? "-" : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public void Dispose() {
            if (configPath != null) {
                File.Delete(configPath);
            }
        }
    }
}
