/*
 * Exception Run throws when the installer outlives its timeout, carrying that limit in
 * milliseconds.
 */
namespace britenex.Internal;

public class InstallerTimeoutException : Exception
{
	public InstallerTimeoutException(int? timeoutMs) : base($"installer did not complete in time '{timeoutMs}'")
	{
		TimeoutMs = timeoutMs;
	}

	public int? TimeoutMs { get; }
}
