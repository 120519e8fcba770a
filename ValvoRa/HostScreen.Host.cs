using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValvoRa
{
	public partial class HostScreen
	{
		// Bind the screen to its connection; the enumeration starts at the first field

		internal unsafe void SetContext(HostConnection owner, RawEvent screenReady, RawEvent hostEvent, Mutex deltaMutex, bool monitor)
		{
			ushort status;

			pOwner = owner;
			pWHContext = owner.pWHContext;
			navID = owner.navid;
			semScreenReady = screenReady;
			semHostEvent = hostEvent;
			semDeltaMutex = deltaMutex;
			fSessionMonitor = monitor;
			pScreen = (_SCNCHAR*)(pWHContext->pNetReturnBuffer + 10324);
			screenTop = pScreen + pWHContext->pSession->nRows * pWHContext->pSession->nCols;

			// The walk starts at the first field attribute; an unformatted screen is one field
			for (nextField = pScreen; nextField < screenTop && (nextField->attrFlags & 1) == 0; nextField++)
				;
			if (nextField == screenTop)
				nextField = screenTop - 1;
			enumState = 2;

			// The engine watches the session for host changes only while the monitor is on
			_WHCONTEXT* ctx = pWHContext;
			fixed (byte* call = monitor ? new byte[] { (byte)'o', (byte)'n', 0 } : new byte[] { (byte)'o', (byte)'f', (byte)'f', 0 })
				Module.HLStartHostNotification(&ctx, (sbyte*)call, &status, 1);
		}

		// The context of the connection, which must still be the one this screen was made on

		private unsafe _WHCONTEXT* Context(string when)
		{
			if (pOwner == null || pOwner.pWHContext != pWHContext || pWHContext == null)
				NotConnected(when);
			return pWHContext;
		}

		// A timeout of -1 is the service's HLLAPI call timeout (seconds)

		private int WaitTime(int milliSeconds)
		{
			return milliSeconds < 0 ? pOwner.hllapiCallTimeout * 1000 : milliSeconds;
		}

		// Write a command to the emulator: text and key names.  maxTime bounds the wait for the
		// host's answer to an AID key; pause is a wait (ms) before the screen is looked at.
		// Returns false when the host did not answer in time.

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool putCommand(string command, int maxTime, int pause)
		{
			_WHCONTEXT* ctx = Context("putCommand");
			ushort status = 0, rc;
			int start = Environment.TickCount, wait = WaitTime(maxTime);

			IntPtr text = Marshal.StringToHGlobalAnsi(command);
			rc = Module.HLSendKey(&ctx, (sbyte*)text.ToPointer(), &status, 0);
			Marshal.FreeHGlobal(text);
			if (rc != 0)
				HLLExcept("putCommand", rc);

			// status 1: an AID key went to the host; wait until its answer has come
			bool answered = true;
			while (status != 0)
			{
				Module.HLStartHostNotification(&ctx, null, &status, 1);
				status &= 2;
				if (status != 0 && Environment.TickCount - start >= wait)
				{
					answered = false;
					break;
				}
				if (status != 0)
					Thread.Sleep(5);
			}
			if (pause > 0)
				ScreenPause(pause);
			return answered;
		}

		// Put text at a screen offset; padded fills the rest of length with blanks

		public unsafe void setText(int offset, string value, int length, [MarshalAs(UnmanagedType.U1)] bool padded)
		{
			_WHCONTEXT* ctx = Context("setText");
			int cols = ctx->pSession->nCols;

			IntPtr text = Marshal.StringToHGlobalAnsi(value);
			int rc = Module.SetTextPadded(ctx->pSession, (sbyte*)text.ToPointer(), (sbyte)(padded ? ' ' : 0), offset / cols, offset % cols, length);
			Marshal.FreeHGlobal(text);
			if (rc != 0)
				HLLExcept("setText", (UInt16)rc);
		}

		// Wait for the host to change the screen since the last wait.  Only a monitored session
		// is watched: without sessionMonitor the result is "none".

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool waitForUpdate(int timeOut)
		{
			Context("waitForUpdate");
			if (!fSessionMonitor)
			{
				lastUpdate = 0;
				return false;
			}
			semDeltaMutex.WaitOne();
			try
			{
				lastUpdate = ScreenPause(WaitTime(timeOut), true, false);
			}
			finally
			{
				semDeltaMutex.ReleaseMutex();
			}
			return lastUpdate == 2;
		}

		// Pause milliSeconds before looking at the screen.  With untilChange the pause ends as
		// soon as the host has changed the screen; keepChange leaves that change for the next
		// wait.  Returns 2 when the host changed the screen, else 1 (timeout).

		private unsafe int ScreenPause(int milliSeconds, bool untilChange, bool keepChange)
		{
			_WHCONTEXT* ctx = pWHContext;
			ushort status;
			int start = Environment.TickCount;

			while (true)
			{
				if (untilChange)
				{
					Module.HLStartHostNotification(&ctx, null, &status, (ushort)(keepChange ? 1 : 0));
					if ((status & 1) != 0)
						return 2;
				}
				int left = milliSeconds - (Environment.TickCount - start);
				if (left <= 0)
					return 1;
				Thread.Sleep(Math.Min(left, 10));
			}
		}

		// Wait until one of the screen ids is recognised; screenList names them in the exception
		// (when null, the ids do)

		public unsafe int waitForScreen(int[] screenIDs, int timeOut, string screenList)
		{
			_WHCONTEXT* ctx = Context("waitForScreen");
			int start = Environment.TickCount, wait = WaitTime(timeOut);
			_SCN* pScn, last;

			pStartingScn = last = Module.getCurrentScn(ctx);
			while (true)
			{
				pScn = Module.getCurrentScn(ctx);
				if (pScn != null)
				{
					last = pScn;
					if (Array.IndexOf(screenIDs, pScn->screenID) >= 0)
						return pScn->screenID;
				}
				if (Environment.TickCount - start >= wait)
				{
					string list = screenList != null ? screenList : string.Join(",", Array.ConvertAll(screenIDs, id => id.ToString()));
					recogExceptMsg = "HostScreen.waitForScreen: none of the screens " + list + " was recognised in time";
					throw new SCRecogException(recogExceptMsg, list, last == null ? null : new string(last->name));
				}
				ScreenPause(10);
			}
		}

		// Wait for one of the screens named in a comma separated list; returns the one reached

		public string waitForScreen(string screenNames, int timeOut)
		{
			string[] names = screenNames.Split(',');
			int[] ids = new int[names.Length];

			for (int i = 0; i < names.Length; i++)
				ids[i] = getScreenDef(names[i].Trim()).screenID;
			return names[Array.IndexOf(ids, waitForScreen(ids, timeOut, screenNames))].Trim();
		}

		// Wait for the cursor to arrive at row, column (from 1)

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool waitForCursor(int row, int column, int timeOut)
		{
			_WHCONTEXT* ctx = Context("waitForCursor");
			int start = Environment.TickCount, wait = WaitTime(timeOut), cols = ctx->pSession->nCols;
			ushort status;

			while (true)
			{
				// lets a pending host answer land
				Module.HLStartHostNotification(&ctx, null, &status, 1);
				PwaitErrorOffset = ctx->pSession->nCursor;
				PwaitErrorRow = PwaitErrorOffset / cols + 1;
				PwaitErrorColumn = PwaitErrorOffset % cols + 1;
				if (PwaitErrorRow == row && PwaitErrorColumn == column)
					return true;
				if (Environment.TickCount - start >= wait)
					return false;
				ScreenPause(10);
			}
		}

		// Put keys and wait for the cursor at the target row and column

		[return: MarshalAs(UnmanagedType.U1)]
		public bool putWithWait(string keys, int targetRow, int targetColumn, int timeOut)
		{
			putCommand(keys, timeOut);
			return waitForCursor(targetRow, targetColumn, timeOut);
		}

		// The attribute of a screen offset

		public unsafe HostAttribute getAttribute(int offset)
		{
			HostAttribute attribute = new HostAttribute();
			attribute.SetContext(Context("getAttribute"), (UInt16)offset);
			return attribute;
		}

		// Convert a buffer of length bytes to a managed string
		private unsafe string PtrToString(Byte* work, int length)
		{
			return Marshal.PtrToStringAnsi(new IntPtr(work), length);
		}

		//****************************
		// Mapped fields of the current screen's map
		//****************************

		private unsafe string MapError(_SMAP* pMap, int rc, string fieldName)
		{
			sbyte* text = stackalloc sbyte[256];
			IntPtr name = Marshal.StringToHGlobalAnsi(fieldName);

			if (fieldName != null)
				Module.MapFindError(pWHContext, pMap->name, (sbyte*)name.ToPointer(), text);
			else
				Module.MapFindError(pWHContext, pMap->name, rc, text);
			Marshal.FreeHGlobal(name);
			return new string(text);
		}

		private unsafe string FindMapError(_SCN* pScn, string mapName, int index)
		{
			sbyte* text = stackalloc sbyte[256];
			IntPtr name = Marshal.StringToHGlobalAnsi(mapName);

			if (index < 0)
				Module.FormatFindMapError((sbyte*)name.ToPointer(), pScn, null, text);
			else
				Module.FormatFindMapError((sbyte*)name.ToPointer(), pScn, index, text);
			Marshal.FreeHGlobal(name);
			return new string(text);
		}

		// A map of the current screen, by index (mapName null) or by name
		private unsafe _SMAP* CurrentMap(string when, int mapIndex, string mapName)
		{
			_SCN* pScn = Module.getCurrentMapScn(Context(when));

			for (int i = 0; pScn != null && i < pScn->mapCount; i++)
				if (mapName == null ? i == mapIndex : new string(pScn->pSMap[i].name) == mapName)
					return pScn->pSMap + i;
			throw new SCException("HostScreen." + when + ": " + FindMapError(pScn, mapName == null ? "" : mapName, mapName == null ? mapIndex : -1));
		}

		// The field (by index, or by name when fieldName is set) of row of the current screen's
		// map: a row of a multi-row map lies rowHeight rows lower per row
		private unsafe _SMFIELD MappedField(string when, int fieldIndex, string fieldName, int row, out _SMAP* pMap)
		{
			pMap = CurrentMap(when, 0, null);
			_SMFIELD* pField;

			if (fieldName != null)
			{
				IntPtr name = Marshal.StringToHGlobalAnsi(fieldName);
				pField = Module.FindField(pMap, (sbyte*)name.ToPointer());
				Marshal.FreeHGlobal(name);
			}
			else
				pField = Module.FindField(pMap, fieldIndex);
			if (pField == null)
				throw new SCException("HostScreen." + when + ": " + MapError(pMap, 0, fieldName != null ? fieldName : fieldIndex.ToString()));
			if (row < 0 || row >= (pMap->multiRow != 0 ? pMap->numRows : 1))
				throw new SCException("HostScreen." + when + ": " + MapError(pMap, 3, null));

			_SMFIELD field = *pField;
			field.row += row * pMap->rowHeight;
			return field;
		}

		private unsafe string MappedGet(string when, int fieldIndex, string fieldName, int row)
		{
			_SMAP* pMap;
			_SMFIELD field = MappedField(when, fieldIndex, fieldName, row, out pMap);
			Byte* value = stackalloc Byte[field.length + 1];

			int rc = Module.GetFieldMapped(pWHContext, &field, value, field.length + 1, 0);
			if (rc != 0)
				throw new SCException("HostScreen." + when + ": " + MapError(pMap, rc, null));
			return PtrToString(value);
		}

		private unsafe void MappedSet(string when, int fieldIndex, string fieldName, int row, string value)
		{
			_SMAP* pMap;
			_SMFIELD field = MappedField(when, fieldIndex, fieldName, row, out pMap);
			IntPtr text = Marshal.StringToHGlobalAnsi(value);

			int rc = Module.SetFieldMapped(pWHContext, &field, (sbyte*)text.ToPointer(), 0);
			Marshal.FreeHGlobal(text);
			if (rc != 0)
				throw new SCException("HostScreen." + when + ": " + MapError(pMap, rc, null));
		}

		public string mappedRowGet(int fieldIndex, int row)
		{
			return MappedGet("mappedRowGet", fieldIndex, null, row);
		}

		public string mappedRowGet(string fieldName, int row)
		{
			return MappedGet("mappedRowGet", 0, fieldName, row);
		}

		public void mappedRowSet(int fieldIndex, int row, string value)
		{
			MappedSet("mappedRowSet", fieldIndex, null, row, value);
		}

		public void mappedRowSet(string fieldName, int row, string value)
		{
			MappedSet("mappedRowSet", 0, fieldName, row, value);
		}

		//****************************
		// Maps as XML and JSON
		//****************************

		private unsafe string GenMap(string when, _SMAP* pMap, int frcOldPos, bool json)
		{
			const int size = 65536;
			Byte* options = stackalloc Byte[3];
			options[0] = (Byte)(fmapToXMLAsRowSet ? 1 : 0);
			options[1] = (Byte)(PxmlFieldCompression ? 1 : 0);
			options[2] = (Byte)(PxmlFieldRowBreak ? 1 : 0);

			IntPtr output = Marshal.AllocHGlobal(size);
			int rc = json ? Module.GenMapToJSON(pWHContext, pMap, frcOldPos, options, (sbyte*)output.ToPointer(), size)
						  : Module.GenMapToXML(pWHContext, pMap, frcOldPos, options, (sbyte*)output.ToPointer(), size);
			string text = rc == 0 ? Marshal.PtrToStringAnsi(output) : null;
			Marshal.FreeHGlobal(output);
			if (rc != 0)
				throw new SCException("HostScreen." + when + ": the map " + new string(pMap->name) + " could not be written");
			return text;
		}

		public unsafe string mapToXML(int mapIndex, int frcOldPos)
		{
			return GenMap("mapToXML", CurrentMap("mapToXML", mapIndex, null), frcOldPos, false);
		}

		public unsafe string mapToXML(string mapName, int frcOldPos)
		{
			return GenMap("mapToXML", CurrentMap("mapToXML", 0, mapName), frcOldPos, false);
		}

		public unsafe string mapToJSON(int mapIndex, int frcOldPos)
		{
			return GenMap("mapToJSON", CurrentMap("mapToJSON", mapIndex, null), frcOldPos, true);
		}

		public unsafe string mapToJSON(string mapName, int frcOldPos)
		{
			return GenMap("mapToJSON", CurrentMap("mapToJSON", 0, mapName), frcOldPos, true);
		}
	}
}
