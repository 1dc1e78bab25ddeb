namespace garretec.system.security.cryptography;

public enum CryptoType
{
	/// <summary>
	/// use platform specific encryption (only works on windows?)
	/// </summary>
	DpApi = 0,     // windows only does not have key, per user/machine

	/// <summary>
	/// use aes encryption
	/// </summary>
	Aes = 1,       // our encryption, has key, cross platform

	// Names the callers use for the same two kinds: the current user's platform protection, which
	// needs no key, and the keyed encryption.
	CurrentUser = DpApi,
	/// <summary>
	/// None is the same value as DpApi, so it still protects. Only a null CryptoType skips
	/// encryption.
	/// </summary>
	None = DpApi,
	Fp = Aes,
	Protected = Aes,
}
