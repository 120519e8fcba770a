using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{
	public class ScreenMap
	{
		private unsafe _SMAP* psMap;
		private unsafe _TOPDEF* topDef;

		// The number of fields in the map

		public unsafe int fieldCount
		{
			get
			{
				return psMap->fieldCount;
			}
		}

		// True if the map has multiple rows

		public unsafe bool multiRow
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Any nonzero value counts as multi-row.
				return (psMap->multiRow != 0);
			}
		}

		// Number of rows in the map

		public unsafe int numRows
		{
			get
			{
				return psMap->numRows;
			}
			set
			{
				psMap->numRows = value;
			}
		}

		// Height of a row in the map

		public unsafe int rowHeight
		{
			get
			{
				return psMap->rowHeight;
			}
			set
			{
				psMap->rowHeight = value;
			}
		}

		// Map name

		public unsafe string name
		{
			get
			{
				return Marshal.PtrToStringAnsi(new IntPtr(psMap->name));
			}
		}

		// Creates an empty object

		internal ScreenMap()
		{
			unsafe
			{
				psMap = null;
				topDef = null;
			}
		}

		// Sets the context to support the various properties

		internal unsafe void SetContext(_SMAP* psMapIn, _TOPDEF* pTopDefIn)
		{
			unsafe
			{
				this.psMap = psMapIn;
				this.topDef = pTopDefIn;
				// Every map and field wrapper adds one to the same counter on topDef.
				topDef->mapCount = topDef->mapCount + 1;
			}
		}

		// The map's field of an index from 0 to fieldCount - 1, else null
		public unsafe MapField getField(int index)
		{
			if (index < 0 || index >= fieldCount)
				return null;
			return ReturnMapField(psMap->pFields + index, topDef);
		}

		// Helper function: return a new managed object for a map field

		internal unsafe MapField ReturnMapField(_SMFIELD* psmField, _TOPDEF* topDef)
		{
			MapField mapField = new MapField();

			unsafe
			{
				mapField.SetContext(psmField, topDef);
				return mapField;
			}
		}
	}
}
