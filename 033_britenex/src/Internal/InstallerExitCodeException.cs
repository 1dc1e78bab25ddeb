/*
 * Exception Run throws when the installer finishes but its exit code differs from the expected
 * one; it carries both codes.
 */
namespace britenex.Internal;

public class InstallerExitCodeException : Exception
{
	public InstallerExitCodeException(int? expectedExitCode, int actualExitCode) : base($"installer returned wrong exit code, was '{actualExitCode}', expected '{expectedExitCode}'")
	{
		ExpectedExitCode = expectedExitCode;
		ActualExitCode = actualExitCode;
	}

	public int? ExpectedExitCode { get; }
	public int ActualExitCode { get; }
}
