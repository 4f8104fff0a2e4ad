/*
 * Derives a 32-byte key from the shared secret with HKDF-SHA256 and uses it for an HMAC-SHA256
 * over the challenge and machine id, producing a registration proof.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalneRo.Protocol.Telemetrie;

public static class PreuveTelemetrie
{
	private static readonly byte[] Info = "ralnero-telemetrie-inscription-v1"u8.ToArray();

	public static byte[] Calculer(ReadOnlySpan<byte> secretPartage, string defi, string machineId)
	{
		var cle = HKDF.DeriveKey(
			HashAlgorithmName.SHA256,
			secretPartage.ToArray(),
			32,
			salt: null,
			info: Info);

		try
		{
			return HMACSHA256.HashData(cle, Encoding.UTF8.GetBytes(defi + "|" + machineId));
		}
		finally
		{
			CryptographicOperations.ZeroMemory(cle);
		}
	}

	public static bool Verifier(
		ReadOnlySpan<byte> secretPartage,
		string defi,
		string machineId,
		string preuveBase64)
	{
		byte[] recue;
		// A null proof becomes an empty string, which decodes to zero bytes and fails the length
		// test, and non-Base64 input returns false.
		try { recue = Convert.FromBase64String(preuveBase64 ?? ""); }
		catch (FormatException) { return false; }
		// The comparison takes the same time wherever the bytes differ.
		return recue.Length == 32 &&
			CryptographicOperations.FixedTimeEquals(recue, Calculer(secretPartage, defi, machineId));
	}
}
