using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValvoRa
{
	public partial class HostScreen
	{
		private RawEvent		semScreenReady;
		private RawEvent		semHostEvent;
		private Mutex			semDeltaMutex;

		private string recogExceptMsg;

		// Bool to say we are monitoring screen changes
		private bool fSessionMonitor;
		private bool fmapToXMLAsRowSet;

		private bool fMonitorIncludesRecording;

		// Wait offset data
		private int[] errorOffsets;
		private int errorOffsetsCount;

		// Pointer to the starting screen definition pointer
		private unsafe _SCN*            pStartingScn;

		// The Windows code page
		private int winCodePage;

		// Error position of the last failed wait: row, column and offset
		// into the screen

		private int					PwaitErrorRow;
		private int					PwaitErrorColumn;
		private int					PwaitErrorOffset;

		// XML option: field compression

		private bool PxmlFieldCompression;

		// XML option: row breaks
		private bool PxmlFieldRowBreak;

		// XML option: verbose schema
		private bool PxmlVerboseSchema;

		//****************************
		// Current HostScreen state
		//****************************

		private int		lastUpdate;			// last event from waitForUpdate()
		private int		navID;
		private int		enumState;			// Per screen object enum state
		private unsafe _SCNCHAR*	nextField;			// Last field returned
		private unsafe _SCNCHAR*	screenTop;			// End of the screen array

		// Start of the screen array
		private unsafe _SCNCHAR*		pScreen;

		// The connection context
        private unsafe _WHCONTEXT*      pWHContext;

		// The owning connection
		private HostConnection pOwner;

		// Return the definition of the current screen

		public unsafe ScreenDef getScreenDef()
		{
			return returnScreenDef(Module.getCurrentScn(pWHContext));
		}

		// Return a definition of a specific screen, if it is in the collection

		public unsafe ScreenDef getScreenDef(string name)
		{
			_SCN *hold;
			sbyte* tmp;

			unsafe
			{
				// The name is copied to unmanaged memory for the native lookup and freed straight
				// after, before hold is used.
				IntPtr hname = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(name);

				tmp = (sbyte*)hname.ToPointer();
				// The lookup is limited to screens of the owning connection's appID.
				hold = Module.FindScreen(null, tmp, this.pOwner.appID);

				System.Runtime.InteropServices.Marshal.FreeHGlobal(hname);
			}
			if (hold != null)
			{
				return returnScreenDef(hold);
			}

			throw new SCException("HostScreen.getScreenDef: the screen named " +
				name + " NOT found in active Screen Definitions");
		}

		// Return the next field of the screen enumeration, or null when the
		// enumeration is done.  Each call returns a new HostScreenField.

		public unsafe HostScreenField nextEnumField()
		{
			uint j = 0;
            HostScreenField field;
            uint fieldIndex;

			// Only state 2 is active: state 1 means the walk has wrapped round to its start, and
			// it and the 0 left at the end return null until the state is reset.
			if (enumState != 2)
				return null;

			// Moves past the last field returned, so that field is not found again.
			nextField = nextField + 1;

			if (nextField == screenTop)
			{
				fieldIndex = 0;
				nextField = pScreen;

				// Already wrapped once: the enumeration is done
				if (enumState == 1)
				{
					enumState = 0;
					return null;
				}

				enumState = 1;
			}
			else
			{
				// Re-calc index from start of array
				fieldIndex = (uint)(nextField - pScreen);
			}

			while (true)
			{
				// Bypass the data up to the next field attribute

				if (nextField < screenTop)
					while ((nextField->attrFlags & 1) == 0)
					{
						nextField = nextField + 1;
						// j counts the data cells skipped and is passed on as the field's length.
						j++;

						if (nextField >= screenTop)
							break;
					}

				if (nextField != screenTop)
					break;

				// End of screen after the wrap: flag end of the enumeration

				if (enumState == 1)
				{
					enumState = 0;
					break;
				}

				enumState = 1;
				nextField = pScreen;
			}

			field = new HostScreenField();

			// fieldIndex comes from the position before the scan, not from where the attribute was
			// found.
			field.SetContext(pWHContext, (int)fieldIndex, (int)j);

			// return the new HostScreenField object
			return field;
		}

		// Write a command to the emulator

		[return: MarshalAs(UnmanagedType.U1)]
		public bool putCommand(string command, int maxTime)
		{
			return putCommand(command, maxTime, 0);
		}

		// Overload 2 of putCommand(), as above with the default wait
		[return: MarshalAs(UnmanagedType.U1)]
		public bool putCommand(string command)
		{
			// Call the full function using the defaults
			return putCommand(command, -1, 0);
		}

		// Put text at a screen offset

		public void setText(int offset, string value)
		{
			setText(offset, value, value.Length, false);
			return;
		}

		// Wait for a screen update with the default timeout

		[return: MarshalAs(UnmanagedType.U1)]
		public bool waitForUpdate()
		{
			return waitForUpdate(-1);
		}

		// Returns the name of the current screen

		public unsafe string getScreenName()
		{
			_SCN *pScn = Module.getCurrentScn(pWHContext);

			return Marshal.PtrToStringAnsi(new IntPtr(pScn->description));
		}

		// Return the screen ID of the current screen

		public unsafe int getScreenID()
		{
            return Module.getCurrentScn(pWHContext)->screenID;
		}

		// Wait until one of several known screen ids is received

		public int waitForScreen(int[] screenIDs)
		{
            return waitForScreen(screenIDs, -1, null);
		}

        // Same as above, second overload to specify a number of milliseconds to wait

        public int waitForScreen(int[] screenIDs, int timeOut)
		{
			return waitForScreen(screenIDs, timeOut, null);
		}

		// Is screenID the current screen ?

		public int waitForScreen(int screenID)
		{
			// Call the overload to waitForScreen with timeOut
			return waitForScreen(screenID, -1);
		}

		// Same as above, but supplies a number of milliseconds to wait.

		public int waitForScreen(int screenID, int timeOut)
		{
			// Wrap the caller's screen ID in an array

			int[] res = new int[1];

			res[0] = screenID;

			return waitForScreen(res, timeOut, null);
		}

		// Same as above, but for screen names

		public string waitForScreen(string screenNames)
		{
			// Call the overload to waitForScreen with timeOut
			return waitForScreen(screenNames, -1);
		}

		// Set a mapped field (row 0)
		public void mappedSet(int fieldIndex, string value)
		{
			mappedRowSet(fieldIndex, 0, value);
			return;
		}

		// Set a mapped field (row 0)
		public void mappedSet(string fieldName, string value)
		{
			mappedRowSet(fieldName, 0, value);
			return;
		}

		// Get a mapped field (row 0)
		public string mappedGet(int fieldIndex)
		{
			return mappedRowGet(fieldIndex, 0);
		}

		// Get a mapped field (row 0)
		public string mappedGet(string fieldName)
		{
			return mappedRowGet(fieldName, 0);
		}

		// Return the map as XML

        public string mapToXML(int mapIndex)
		{
			return mapToXML(mapIndex, 0);
		}

		// Return the map as XML

        public string mapToXML(string mapName)
		{
			return mapToXML(mapName, 0);
		}

		// Return the map as JSON

		public string mapToJSON(int mapIndex)
		{
			return mapToJSON(mapIndex, 0);
		}

		public string mapToJSON(string mapName)
		{
			return mapToJSON(mapName, 0);
		}

		// Wait for the cursor to arrive at row, column

		[return: MarshalAs(UnmanagedType.U1)]
		public bool waitForCursor(int row, int column)
		{
			return waitForCursor(row, column, -1);
		}

		// Put keys and wait for the cursor at the target row and column

		[return: MarshalAs(UnmanagedType.U1)]
		public bool putWithWait(string keys, int targetRow, int targetColumn)
		{
			return putWithWait(keys, targetRow, targetColumn, -1);
		}

		// Get/Set the row set option of mapToXML

		public bool mapToXMLAsRowSet
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return fmapToXMLAsRowSet;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				fmapToXMLAsRowSet = value;
			}
		}

        // When reading a hostScreenField, determine if we are padding

        public unsafe bool paddingMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// A screen not yet bound to a connection reports no padding instead of
				// dereferencing null.
				if (pWHContext == null)
				{
					return false;
				}
				return pWHContext->fPaddingMode != 0;
			}
        }

		// Text for the result of the last waitForUpdate

		public string waitForUpdateFlag
		{
			get
			{
				// Codes set by waitForUpdate; any other value gives "unknown!".
				switch (lastUpdate)
				{
					case 0:
						return "none";
					case 1:
						return "timeout";
					case 2:
						return "changed";
					case 3:
						return "echo";
					case 4:
						return "cancelled";
					default:
						return "unknown!";
				}
			}
		}

		// Get/Set XML field compression
		public bool xmlFieldCompression
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return PxmlFieldCompression;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				PxmlFieldCompression = value;
			}
		}

		// Get/Set XML field row breaks
		public bool xmlFieldRowBreak
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return PxmlFieldRowBreak;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				PxmlFieldRowBreak = value;
			}
		}

        // Get the row for the wait fail
        public int waitErrorRow
        {
			get
			{
                return PwaitErrorRow;
			}
        }

        // Get the column for the wait fail
        public int waitErrorColumn
        {
			get
			{
                return PwaitErrorColumn;
			}
        }

        // Convert a null-terminated buffer to a managed string
        private unsafe string PtrToString(Byte * work)
        {
            // The length stops at the first zero byte, so work must be null terminated.
            uint length = Module.strlen((sbyte*)work);
            return PtrToString(work, (int)length);
        }

		// Helper function: return a new managed object for a screen definition

		private unsafe ScreenDef returnScreenDef(_SCN* pScn) {
			ScreenDef scnDef = new ScreenDef();
			unsafe
			{
				scnDef.SetContext(pScn);
				return scnDef;
			}
		}

		// Pause specified milliSeconds before looking at the screen
		private int ScreenPause(int milliSeconds) {
			// Call the full overload
			return ScreenPause(milliSeconds, false, false);
		}

		// An HLL Error occured during a method call.  Format the error text.

		private unsafe string HLLError(string when, UInt16 rc)
		{
			// The text for rc comes from the native side and is appended in parentheses.
			IntPtr bPtr = new IntPtr(Module.GetHLRCText(rc));
			return ("Screen Integration Error during HostScreen." +
				when + " (" +
				System.Runtime.InteropServices.Marshal.PtrToStringAnsi(bPtr) + ")");
		}


		// Throw an exception for the HLL errors
		private void HLLExcept(string when, UInt16 rc)
		{
			throw new SCException(HLLError(when, rc));
		}

		// Throw an exception because the connection is not up
		private void NotConnected(string when)
		{
			throw new SCException("HostScreen." + when + ": NOT connected (connection required)");
		}
    }
}
