using System;
using System.Runtime.InteropServices;

namespace ValvoRa {
	public class ScreenDef {
		private	unsafe	_SCN*	pScn;

		// Short name of the current screen, can have embedded blanks
		public unsafe string name {
			get {
				return Marshal.PtrToStringAnsi(new IntPtr(pScn->name));
			}
		}

		// Long name of the current screen (null terminated), can have
		// embedded blanks
		public unsafe string fullName {
			get {
				return Marshal.PtrToStringAnsi(new IntPtr(pScn->description));
			}
		}

		// Count of maps for this screen
		public unsafe int mapCount {
			get {
				// When the count is zero, a single map is assumed if pSMap is set, otherwise none.
				if (pScn->mapCount != 0)
					return pScn->mapCount;
				else
					return pScn->pSMap == null ? 0 : 1;
			}
		}

		// True if this screen is treated as the default screen
		public unsafe bool treatAsDefault {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				// Bit 2 of flags marks the default screen.
				return ((pScn->flags >> 2 & 1) != 0);
			}
		}

		// Creates an empty object; the only thing it does is set pScn to 0

		internal ScreenDef() {
			unsafe {
				pScn = null;
			}
		}

		// Internal -- sets up the definition's properties
		internal unsafe void SetContext(_SCN* pScnIn) {
			pScn = pScnIn;
		}

		// The screen's id, for the waits by name
		internal unsafe int screenID {
			get { return pScn->screenID; }
		}

		// The screen's map of an index from 0 to mapCount - 1, else null
		public unsafe ScreenMap getMap(int index) {
			if (index < 0 || index >= mapCount)
				return null;
			return ReturnScnMap(pScn->pSMap + index, pScn->pTopDef);
		}

		// Helper function: return a new managed object for a screen map

		private unsafe ScreenMap ReturnScnMap(_SMAP* pMap, _TOPDEF* topDef) {
			ScreenMap map = new ScreenMap();
			unsafe {
				map.SetContext(pMap, topDef);
				return map;
			}
		}
	}
}
