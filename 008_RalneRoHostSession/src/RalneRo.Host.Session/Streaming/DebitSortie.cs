using System.Diagnostics;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Débit réellement produit par l'encodeur vidéo, sur la dernière seconde :
/// le lissage du transport ne doit pas descendre sous ce que l'encodeur émet
/// (une image clé dépasse largement le débit nominal).
/// </summary>
internal sealed class DebitSortie
{
    private const long FenetreMicro = 1_000_000;

    private readonly Queue<(long Micros, int Octets)> _trames = new();
    private long _somme;
    private long _depuis;
    private double _reference;

    /// <summary>Horloge monotone en microsecondes.</summary>
    public static long MaintenantMicro()
    {
        long t = Stopwatch.GetTimestamp();
        long f = Stopwatch.Frequency;
        return t / f * 1_000_000 + t % f * 1_000_000 / f;
    }

    /// <summary>Oublie les trames mesurées (encodeur rouvert ou débit changé) ;
    /// le débit nominal <paramref name="debitBits"/> sert de référence tant que
    /// la fenêtre n'est pas remplie.</summary>
    public void Oublier(long debitBits)
    {
        lock (_trames)
        {
            _trames.Clear();
            _somme = 0;
            _depuis = MaintenantMicro();
            _reference = Math.Max(0, debitBits) / 8.0;
        }
    }

    /// <summary>Compte une trame encodée de <paramref name="octets"/> octets.</summary>
    public void Ajouter(int octets, long micros)
    {
        lock (_trames)
        {
            _trames.Enqueue((micros, octets));
            _somme += octets;
            while (_trames.Count > 0 && micros - _trames.Peek().Micros > FenetreMicro)
                _somme -= _trames.Dequeue().Octets;
        }
    }

    /// <summary>Octets produits par seconde sur la dernière seconde.</summary>
    public double OctetsParSeconde
    {
        get
        {
            lock (_trames)
            {
                if (MaintenantMicro() - _depuis >= FenetreMicro)
                    return _somme;
                return Math.Max(_reference, _somme);
            }
        }
    }
}
