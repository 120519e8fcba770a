using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{
	public class MapField
	{
		private unsafe _SMFIELD*  psmField;
		private unsafe _TOPDEF*  topDef;

		// True if the field can be read

		public unsafe bool read
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// Access flags: bit 0 is read, bit 1 is write, bit 2 is right adjust.
				return ((psmField->flags & 1) != 0);
			}
		}

		// Row of the field (one based)

		public unsafe int row
		{
			get
			{
				// The stored row and column are zero based; 1 is added, so a stored 0 reads as 1.
				return (psmField->row + 1);
			}
		}

		// Column of the field (one based)

		public unsafe int column
		{
			get
			{
				return (psmField->column + 1);
			}
		}

		// True if the field can be written

		public unsafe bool write
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return ((psmField->flags >> 1 & 1) != 0);
			}
		}

		// Length of the field in the map

		public unsafe int length
		{
			get
			{
				return psmField->length;
			}
		}

		// The field name

		public unsafe string name
		{
			get
			{
				// The name is read in place as a null-terminated ANSI string.
				return Marshal.PtrToStringAnsi(new IntPtr(psmField->name));
			}
		}

		// The field index
		public unsafe int index
		{
			get
			{
				return psmField->index;
			}
		}

		// True if the field is right adjusted

		public unsafe bool rightAdjust
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return ((psmField->flags >> 2 & 1) != 0);
			}
		}

		// Creates an empty object

		internal MapField()
		{
			unsafe
			{
				psmField = null;
				topDef = null;
			}
		}

		// Sets the context to support the various properties

		internal unsafe void SetContext(_SMFIELD* psFieldIn, _TOPDEF* pTopDefIn)
		{
			unsafe
			{
				this.psmField = psFieldIn;
				this.topDef = pTopDefIn;
				// Each wrapper adds one to the shared mapCount; nothing shown here takes it back
				// off.
				topDef->mapCount = topDef->mapCount + 1;
			}
		}
	}
}
