/*
 * Registers itself as the calling thread's COM message filter when constructed and puts the
 * previous filter back on Dispose. While installed, it accepts every incoming call and retries
 * rejected outgoing calls for one reject type only.
 */
using System;
using System.Runtime.InteropServices;

namespace AlneRio.Reflector
{
	internal class MessageFilter : IOleMessageFilter, IDisposable
	{
		private IOleMessageFilter oldfilter;
		
		[DllImport("Ole32.dll")]
		private static extern int CoRegisterMessageFilter(IOleMessageFilter newfilter, out IOleMessageFilter oldfilter);
		
		public MessageFilter()
		{
			CoRegisterMessageFilter(this, out oldfilter);
		}
		
		public void Dispose()
		{
			// Hands the saved filter back to COM. The out argument then receives this instance,
			// which is not used again.
			CoRegisterMessageFilter(oldfilter, out oldfilter);
		}

		int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
		{
			return 0;
		}

		int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
		{
			if (2 == dwRejectType)
				// try again
				return 99;

			// give up
			return -1;
		}

		int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
		{
			return 2;
		}
	}
}
