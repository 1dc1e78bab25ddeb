/*
 * Image-list ids for SHGetImageList, matching SHIL_LARGE, SHIL_SMALL and SHIL_EXTRALARGE.
 */
using garretec.log;

namespace ico.Internal;

internal enum IconSize: uint
{
	Small   = 0x00000001,
	Large   = 0x00000000,
	XLarge  = 0x00000002
}
