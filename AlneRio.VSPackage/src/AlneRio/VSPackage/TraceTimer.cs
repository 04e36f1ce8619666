/*
 * A disposable timer for using blocks: it records the start time when constructed and, on Dispose,
 * writes the label and the elapsed seconds to Trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace AlneRio.VSPackage
{
    internal class TraceTimer : IDisposable
    {
        private readonly string name;
        private readonly DateTime startTime;

        /// <summary>
        /// The compiler fills in the caller's file and member names, giving a label such as
        /// "AlneRioPackage.InitializeAsync".
        /// </summary>
        public TraceTimer([CallerFilePath]
            string filePath = null,
            [CallerMemberName]
            string memberName = null)
            : this(Path.GetFileNameWithoutExtension(filePath) + "." + memberName)
        {
        }

        public TraceTimer(string name)
        {
            this.name = name;
            // Wall-clock time read with DateTime.Now; Dispose subtracts it from a second reading.
            this.startTime = DateTime.Now;
        }

        public void Dispose()
        {
            var diff = DateTime.Now - this.startTime;
            // The f2 format keeps two decimals, so 1.234 seconds prints as "... took 1.23
            // seconds".
            Trace.WriteLine(string.Format("{0} took {1:f2} seconds",
                name, diff.TotalSeconds));
        }
    }
}
