/*
 * The three commands that RunCommand switches on.
 */
namespace sample_installer;

internal enum Command
{
	Install
	, Uninstall
	, Help
}
