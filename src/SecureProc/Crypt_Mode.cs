/*
 * Declares a two-value cipher direction, with ENCRYPTION as 0 and DECRYPTION as 1.
 */
namespace SecureProc
{
	public enum Crypt_Mode
	{
		ENCRYPTION,
		DECRYPTION
	}
}
