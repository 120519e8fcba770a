using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{
	public class HostScreenField
	{
		// Start of the screen buffer
		private unsafe _SCNCHAR* pScreen;
		/// <summary>
		/// Wrapped fields read up to this many entries before restarting at pScreen.
		/// </summary>
		private int screenSize;             // actual number of entries in pScreen
		/// <summary>
		/// One-based position: data starts at pScreen + pos - 1, and offset reports pos - 1.
		/// </summary>
		private int pos;
		private int fieldLength;
		private int fWraps;
		private unsafe _WHCONTEXT* pWHContext;

		// The field as a string.  In padding mode, the fill characters are
		// left out of the string.

		public unsafe string value
		{
			get
			{
				// ptr to move through the host screen
				_SCNCHAR* s = (pScreen + pos - 1);
				Byte cb;
				// ptr to where we are putting host screen bytes
				sbyte* pNet;
				int len, vWrap = 0;

				// The text is built in a fixed scratch area of the shared return buffer, so each
				// read of value overwrites the previous one.
				pNet = pWHContext->pNetReturnBuffer + 26928;

				if (fWraps != 0)
				{
					// For a wrapping field, the first pass runs to the end of the screen, e.g. pos
					// 1900 on a 1920 screen gives 21 cells.
					len = 1 - pos + screenSize;
					// The wrapped pass reads the rest of the field from the screen start.
					vWrap = fieldLength - len;
				}
				else
					len = fieldLength;

				// if padding mode, skip the fill characters

				if (pWHContext->fPaddingMode != 0)
				{
					sbyte fillchar = (sbyte)pWHContext->chPadding;

					while (len-- != 0)
					{
						cb = s->ch;
						if (cb != fillchar)
							// if not fill, copy it
						{
							// Bit 0 of the second byte marks a field attribute cell, which never
							// shows as text.
							if ((s->attrFlags & 1) != 0)	// field attr byte ?
								*pNet = (sbyte)Module.unknownChar;
							else if (cb == 0)
								*pNet = (sbyte)' ';
							else
								*pNet = (sbyte)cb;
							// The output pointer only moves when a character is copied, so fill
							// characters shrink the string.
							s = s + 1;
							pNet = pNet + 1;
						}
						else
						{
							s = s + 1;
						}
					}

				}

				// if padding not mode, no check needed

				else
				{
					while (len-- != 0)
					{
						if ((s->attrFlags & 1) != 0)
							// field attr byte becomes the unknown char
							*pNet = (sbyte)Module.unknownChar;
						else
						{
							cb = s->ch;
							if (cb == 0)	// null becomes blank
								*pNet = (sbyte)' ';
							else
								*pNet = (sbyte)cb;
						}
						s = s + 1;
						pNet = pNet + 1;
					}
				}

				// Now, do the wrap part (if any)
				if (fWraps != 0)
				{
					// The wrapped part restarts at the first cell of the screen.
					s = pScreen;

					if (pWHContext->fPaddingMode != 0)
					{
						sbyte fillchar = (sbyte)pWHContext->chPadding;

						while (vWrap-- != 0)
						{
							cb = s->ch;
							if (cb != fillchar)
								// if non-pad, copy
							{
								if ((s->attrFlags & 1) != 0)
									// if field attr byte, sub for unknown
									*pNet = (sbyte)Module.unknownChar;
								else if (cb == 0)
									// the emul null maps to a blank
									*pNet = (sbyte)' ';
								else
									// everything else is straight copy
									*pNet = (sbyte)cb;
								s = s + 1;
								pNet = pNet + 1;
							}
							else
							{
								s = s + 1;
							}
						}

					}

					// If not padding mode, no check needed

					else
					{
						while (vWrap-- != 0)
						{
							if ((s->attrFlags & 1) != 0)
								// field attr byte becomes the unknown char
								*pNet = (sbyte)Module.unknownChar;
							else
							{
								cb = s->ch;
								if (cb == 0)	// null becomes blank
									*pNet = (sbyte)' ';
								else
									*pNet = (sbyte)cb;
							}
							s = s + 1;
							pNet = pNet + 1;
						}
					}
				}


				// add a NULL to end string
				*pNet = 0;

				return Marshal.PtrToStringAnsi(new IntPtr(pWHContext->pNetReturnBuffer + 26928));
			}
		}


		// True if the field is read only

		public unsafe bool readOnly
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Bit 7 of the attribute's second byte set means writable; the value is inverted,
				// so a clear bit reads as read only.
				return ((~(pScreen[pos - 1].attrFlags >> 7)) & 1) != 0;
			}
		}

		// If setting padding on, true; otherwise, false

		public unsafe bool paddingMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				unsafe
				{
					return pWHContext->fPaddingMode != 0;
				}
			}
		}

		// Offset of the field (0 .. n)

		public int offset
		{
			get
			{
				return pos - 1;
			}
		}

		// Length of the field

		public int length
		{
			get
			{
				return fieldLength;
			}
		}

		// Internal -- sets up the field over its cells of the screen

		internal unsafe void SetContext(_WHCONTEXT* pWHContextIn, int index, int length)
		{
			pWHContext = pWHContextIn;
			pScreen = (_SCNCHAR*)(pWHContext->pNetReturnBuffer + 10324);
			screenSize = pWHContext->pSession->nRows * pWHContext->pSession->nCols;
			pos = index + 1;
			fieldLength = length;
			fWraps = (index + length > screenSize) ? 1 : 0;
		}

		// Creates an empty object.  The only thing it does is set
		// pWHContext = null.

		internal HostScreenField()
		{
			unsafe
			{
				pWHContext = null;
			}
		}

		// An HLL Error occured during a method call.  Format the error text.

		private unsafe string HLLError(string when, UInt16 rc)
		{
			IntPtr bPtr = new IntPtr(Module.GetHLRCText(rc));
			return ("Screen Integration Error during HostScreenField." +
				when + " (" +
				System.Runtime.InteropServices.Marshal.PtrToStringAnsi(bPtr) + ")");
		}


		// Throw an exception because the connection is not up
		private void NotConnected(string when)
		{
			throw new SCException("HostScreenField." + when + ": NOT connected (connection required)");
		}

		// Get one byte of screen data, wrapping if needed, and null-terminate
		// it.  The caller calculates the offset

		private unsafe void GetOneChar(int offset, sbyte* data)
		{
			// Reads the cell at pos + offset, one past the field's first data cell for offset 0; a
			// wrapping field folds back past the screen end.
			_SCNCHAR* s = pScreen + pos + offset;
			if (fWraps != 0 && s >= pScreen + screenSize)
				s -= screenSize;
			*data = (sbyte)s->ch;
			// data must have room for two bytes: the character and the terminator.
			data[1] = 0;
		}

	}
}
