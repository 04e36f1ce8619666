/*
 * Runs inside the target AppDomain. SetUp turns the IUnknown pointer back into an object and
 * stores it as the domain data "DTE". TearDown releases the COM reference when there is one and
 * clears that data.
 */
using System;
using System.Runtime.InteropServices;

namespace AlneRio.TestRunner {
	public class RemoteDTEInitializer : MarshalByRefObject {
		object dte;

        public void SetUp(IntPtr pUnk, string assemblyPath)
        {
            dte = Marshal.GetObjectForIUnknown(pUnk);

                AppDomain.CurrentDomain.SetData("DTE", dte);
        }

        public void TearDown()
        {
            if (Marshal.IsComObject(dte))
            {
				Marshal.ReleaseComObject(dte);
			}

			AppDomain.CurrentDomain.SetData("DTE", null);
        }
	}
}
