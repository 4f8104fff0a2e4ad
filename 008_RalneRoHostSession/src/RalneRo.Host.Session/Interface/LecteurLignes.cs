namespace RalneRo.Host.Session.Interface;

/// <summary>Lit les lignes du canal local (fin de ligne <c>\n</c>), d'un seul fil.</summary>
public sealed class LecteurLignes(Stream flux, int maxOctets)
{
    private readonly byte[] _tampon = new byte[64 * 1024];
    private int _debut;
    private int _fin;

    /// <summary>
    /// Ligne suivante, sans sa fin de ligne ; <c>null</c> à la fin du flux (une ligne
    /// inachevée est alors perdue).
    /// </summary>
    /// <exception cref="LigneTropLongueException">Ligne au-delà de <c>maxOctets</c>.</exception>
    public async Task<byte[]?> LireAsync(CancellationToken ct)
    {
        var ligne = new MemoryStream();
        while (true)
        {
            if (_debut == _fin)
            {
                _debut = 0;
                _fin = await flux.ReadAsync(_tampon, ct);
                if (_fin == 0)
                    return null;
            }

            int saut = Array.IndexOf(_tampon, (byte)'\n', _debut, _fin - _debut);
            int fin = saut < 0 ? _fin : saut;
            if (ligne.Length + (fin - _debut) > maxOctets)
                throw new LigneTropLongueException(
                    $"Ligne de plus de {maxOctets} octets sur le canal local.");
            ligne.Write(_tampon, _debut, fin - _debut);
            if (saut < 0)
            {
                _debut = _fin;
                continue;
            }

            _debut = saut + 1;
            return ligne.ToArray();
        }
    }
}
