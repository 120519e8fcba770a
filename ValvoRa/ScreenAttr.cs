/*
 * Holds four attribute bytes given to the constructor; the fields are public, so callers can
 * change them afterwards.
 */
using System;
using Microsoft.VisualC;

namespace ValvoRa
{
	[MiscellaneousBits(1)]

	public class ScreenAttr
	{
		public Byte originalAttr;
		public Byte attrFlags;
		public Byte entryFlags;
		public Byte extColors;

		/// <summary>
		/// Stores each argument unchanged in its same-named field; any byte value is accepted.
		/// </summary>
		public ScreenAttr(Byte originalAttr, Byte attrFlags, Byte entryFlags, Byte extColors)
		{
			this.originalAttr = originalAttr;
			this.attrFlags = attrFlags;
			this.entryFlags = entryFlags;
			this.extColors = extColors;
		}

	}
}
