namespace RalneRo.Protocol.Transport;

/// <summary>
/// Fenêtre antirejeu des datagrammes chiffrés. Tout numéro déjà reçu ou trop ancien
/// pour la fenêtre est écarté.
/// </summary>
public sealed class FenetreAntiRejeu
{
	private readonly ulong[] _bits;
	private ulong _plusHaut;
	private bool _initialisee;

	/// <summary>Taille en bits de la fenêtre ; multiple de 64, au moins 64.</summary>
	public FenetreAntiRejeu(int taille = 1024)
	{
		if (taille < 64 || (taille % 64) != 0)
			throw new ArgumentOutOfRangeException(nameof(taille), "Taille multiple de 64, au moins 64.");
		Taille = taille;
		_bits = new ulong[taille / 64];
	}

	public int Taille { get; }
	public ulong PlusHaut => _plusHaut;

	/// <summary>True si le numéro est hors rejeu (jamais reçu et dans la fenêtre ou plus haut que le plus haut vu).</summary>
	public bool EstAcceptable(ulong numero)
	{
		if (!_initialisee || numero > _plusHaut) return true;
		// Numbers Taille or more below PlusHaut are refused; their slot now belongs to a newer
		// number.
		return (_plusHaut - numero) < (ulong)Taille && !Lire(numero);
	}

	/// <summary>Marque le numéro reçu et fait avancer la fenêtre si ce numéro est plus haut.</summary>
	public void Marquer(ulong numero)
	{
		if (!_initialisee)
		{
			_initialisee = true;
			_plusHaut = numero;
			Array.Clear(_bits);
			Ecrire(numero);
			return;
		}

		if (numero > _plusHaut)
		{
			// A jump of Taille or more leaves every slot stale, so one clear replaces the loop.
			if ((numero - _plusHaut) >= (ulong)Taille)
			{
				Array.Clear(_bits);
			}
			else
			{
				// Slots of skipped numbers still hold bits from Taille earlier; with 1024, moving
				// 5 to 1030 clears slots 6..1030 mod 1024.
				for (var cour = _plusHaut + 1; cour <= numero; cour++)
					Effacer(cour);
			}
			_plusHaut = numero;
		}
		Ecrire(numero);
	}

	private bool Lire(ulong n)
	{
		var position = (int)(n % (ulong)Taille);
		return (_bits[position >> 6] & (1UL << (position & 63))) != 0;
	}

	private void Ecrire(ulong n)
	{
		var position = (int)(n % (ulong)Taille);
		_bits[position >> 6] |= 1UL << (position & 63);
	}

	private void Effacer(ulong n)
	{
		var position = (int)(n % (ulong)Taille);
		_bits[position >> 6] &= ~(1UL << (position & 63));
	}
}
