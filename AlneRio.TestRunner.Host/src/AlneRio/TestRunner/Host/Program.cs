// The runner host: the process that AlneRio.TestRunner.ProcessInvoker starts. It calls one static
// method, public or not, with string arguments.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace AlneRio.TestRunner.Host {
    static class Program {
        /// <summary>
        /// Arguments: the configuration file, the assembly file, the type, the method, then the
        /// method's arguments; each is base64 text, or "-" for null.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            string[] values = args.Select(decode).ToArray();
            if (values[0] != null) {
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", values[0]);
            }
            Type type = Assembly.LoadFrom(values[1]).GetType(values[2], true);
            MethodInfo method = type.GetMethod(values[3], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try {
                method.Invoke(null, values.Skip(4).ToArray<object>());
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        static string decode(string arg) {
            return arg == "-" ? null : Encoding.UTF8.GetString(Convert.FromBase64String(arg));
        }
    }
}
