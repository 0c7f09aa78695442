using MCSerialLoader;

namespace DorveRel {
	#region Delegates
	public delegate void DelegateDownloadComplete(bool status);
	/// <summary>
	/// Reports progress as a state code plus, for state 0, the percentage done (-1 otherwise).
	/// </summary>
	public delegate void DelegateDownloadStatus(int state, int percent);
	#endregion
	#region Helper_Structs
	public struct hexRecordStruct {
		public byte len;
		public byte type;
		public uint addr;
		public byte[] data;
	}
	#endregion
	/// <summary>
	/// One-byte bootloader opcodes; BL_TEST is the ASCII 't', and the others run on from 0x80.
	/// </summary>
	enum commands {
		BL_TEST    = 0x74, //'t'
		BL_SYNC	   = 0x80,
		BL_GET_INFO    = 0x81,
		BL_SET_ADDR    = 0x82,
		BL_ERASE  = 0x83,
		BL_WRITE = 0x84,
		BL_VERIFY  = 0x85,
		BL_RESET  = 0x86,
		BL_SET_VER  = 0x87,
		BL_SET_BAUD  = 0x88,
	};
}
