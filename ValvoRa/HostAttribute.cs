using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{

	// This class provides a set of named properties for attribute information
	// from the emulator.

	public class HostAttribute
	{
		private unsafe _SCNCHAR*			pScreen;
		private int			pos;
		private int			attrPos;
		private unsafe _WHCONTEXT*			pWHContext;

		// True if this location is visible on the display, otherwise false.

		public unsafe bool visible
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// attrPos of -1 means position 0 has no attribute cell before it, so defaults are
				// used: visible, read only, no highlighting.
				if (attrPos == -1) return true;

				// Hidden only when both bits of mask 50 (0x32) are set; a single bit still counts
				// as visible.
				return (pScreen[attrPos].attrFlags & 50) != 50;
			}
		}

		// True if this location is underlined, otherwise false

		public unsafe bool underline
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (attrPos == -1) return false;

				return (((pScreen[attrPos].attrFlags & 8) >> 3) != 0);
			}
		}

		// True if this location is read only, otherwise false

		public unsafe bool readOnly
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (attrPos == -1) return true;

				return ((~(pScreen[attrPos].attrFlags >> 7)) & 1) != 0;
			}
		}

		// True if this location is numeric, otherwise false

		public unsafe bool numeric
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (attrPos == -1) return false;

				// Numeric is taken from the third byte of the attribute cell, unlike the other
				// flags, which use the second byte.
				return (((pScreen[attrPos].entryFlags & 32) >> 5) != 0);
			}
		}

		// True if this location is flashing, otherwise false

		public unsafe bool flash
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (attrPos == -1) return false;

				return (((pScreen[attrPos].attrFlags & 16) >> 4) != 0);
			}
		}

		// True if this location is a field, otherwise false

		public unsafe bool fieldByte
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Tests the cell at pos itself, not its attribute cell, so this works at position
				// 0.
				return ((pScreen[pos].attrFlags & 1) != 0);
			}
		}

		// Character set name for this location

		public unsafe string charSet
		{
			get
			{
				// Reads a fixed area of the shared return buffer, so every HostAttribute on
				// the connection returns the same name.
				return Marshal.PtrToStringAnsi(new IntPtr(pWHContext->pNetReturnBuffer + 31612));
			}
		}

		// True if this location is bold, otherwise false

		public unsafe bool bold
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (attrPos == -1) return false;

				return (((pScreen[attrPos].attrFlags & 2) >> 1) != 0);
			}
		}

		// Creates an empty object.  The only thing it does is set
		// pWHContext = null.

		internal HostAttribute()
		{
			unsafe
			{
				pWHContext = null;
			}
		}

		// Internal -- sets up the property context for this object

		internal unsafe void SetContext(_WHCONTEXT* pWHContextIn, UInt16 posIn)
		{
			pWHContext = pWHContextIn;
			pos = posIn;
			// The attribute is taken from the cell just before pos, e.g. pos 80 reads cell 79.
			attrPos = pos - 1;
			// Screen cells start at a fixed offset in the return buffer, so the properties show
			// the buffer's current contents, not a copy.
			pScreen = (_SCNCHAR*)(pWHContext->pNetReturnBuffer + 10324);
		}

		// Throw an exception because the connection is not up
		internal void NotConnected(string when)
		{
			throw new SCException("HostAttribute." + when + ": NOT connected (connection required)");
		}

		// An HLL Error occured during a method call.  Format the error text.
		internal unsafe string HLLError(string when, UInt16 rc)
		{
			IntPtr bPtr = new IntPtr(Module.GetHLRCText(rc));
			return ("Screen Integration Error during HostAttribute." +
				when + " (" +
				System.Runtime.InteropServices.Marshal.PtrToStringAnsi(bPtr) + ")");
		}
	}
}
