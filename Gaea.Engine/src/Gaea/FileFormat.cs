/*
 * Ten serializable file formats, from EXR at 0 to FBX at 9.
 */
using System;

namespace Gaea
{
	[Serializable]
	public enum FileFormat
	{
		EXR,
		PNG,
		TIF,
		PSD,
		RAW,
		PFM,
		HDR,
		OBJ,
		XYZ,
		FBX
	}
}
