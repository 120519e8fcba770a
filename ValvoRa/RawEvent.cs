using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ValvoRa
{
	// A WaitHandle whose WaitOne can wait on the native handle with the
	// Win32 call instead of the .Net one (see nativeWait).

	public class RawEvent : WaitHandle
	{
		// Define the variant of WaitOne to use.
		private static bool nativeWait;

		public RawEvent()
		{
		}

		// Wait on the handle, natively if nativeWait is set

		[return: MarshalAs(UnmanagedType.U1)]
		public override unsafe bool WaitOne(int waitMilli, [MarshalAs(UnmanagedType.U1)] bool same)
		{
			// Check the sense of the static variable

			if (RawEvent.nativeWait)
			{
				IntPtr eh = this.Handle;

				// return true when the wait ends with the event signalled

				return Module.WaitForSingleObject((void*)eh, (uint)waitMilli) == 0U;
			}

			// Otherwise, use the MS versions of events

			return base.WaitOne(waitMilli, same);
		}

		// Returns the value that .Net uses for an invalid handle

		public IntPtr InvHandleValue
		{
			get
			{
				return WaitHandle.InvalidHandle;
			}
		}
	}
}
