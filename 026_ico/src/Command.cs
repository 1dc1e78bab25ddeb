/*
 * Names the five commands the tool tells apart, from extraction to help.
 */
using garretec.log;

namespace ico;

internal enum Command
{
	ExtractIco,
	ExtractBmp,
	CreateDll,
	Test,
	Help
}
