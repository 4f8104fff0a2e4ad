using Microsoft.Extensions.Logging;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Session;
using RalneRo.Controller.Salon;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// Les sons du Salon (<see cref="SonsSalon"/>) sur la sortie son de la plateforme : le lecteur
/// du son des sessions (<see cref="PlateformeControleur.FabriqueLecteurAudio"/> : PulseAudio
/// sous Linux, waveOut sous Windows), ouvert au premier son. Les échantillons 22 050 Hz mono
/// y passent en trames de 20 ms à 48 kHz stéréo ; un nouveau son coupe le précédent.
/// </summary>
internal sealed class LecteurSonsSalon(ILogger journal) : ISonsSalon, IDisposable
{
    private const int Frequence = 48000;
    private const int ImagesParTrame = 960;

    private readonly Dictionary<SonSalon, float[][]> _trames = new();
    private TamponAntiGigue? _tampon;
    private ILecteurAudio? _lecteur;
    private bool _sansSortie;
    private uint _sequence;

    public void Jouer(SonSalon son)
    {
        if (Ouvrir() is not { } tampon)
        {
            return;
        }
        if (!_trames.TryGetValue(son, out var trames))
        {
            trames = Trames(SonsSalon.Echantillons(son));
            _trames[son] = trames;
        }
        tampon.Vider();
        foreach (var trame in trames)
        {
            tampon.Deposer(_sequence++, trame);
        }
    }

    /// <summary>Le tampon du lecteur, ouvert au premier son ; <c>null</c> sans sortie son.</summary>
    private TamponAntiGigue? Ouvrir()
    {
        if (_tampon is not null || _sansSortie)
        {
            return _tampon;
        }
        _lecteur = PlateformeControleur.FabriqueLecteurAudio(journal);
        if (_lecteur is null)
        {
            _sansSortie = true;
            return null;
        }
        // Une trame d'avance suffit ; le son le plus long (115 ms) tient entier dans le tampon.
        _tampon = new TamponAntiGigue(cibleTrames: 1, maxTrames: 8);
        _lecteur.Demarrer(_tampon);
        return _tampon;
    }

    /// <summary>
    /// 22 050 Hz mono 16 bits → 48 kHz stéréo en flottants (interpolation linéaire), découpé en
    /// trames de 20 ms, la dernière complétée de silence.
    /// </summary>
    internal static float[][] Trames(short[] echantillons)
    {
        var images = (int)((long)echantillons.Length * Frequence / SonsSalon.Frequence);
        var trames = new float[(images + ImagesParTrame - 1) / ImagesParTrame][];
        for (var t = 0; t < trames.Length; t++)
        {
            var trame = new float[ImagesParTrame * 2];
            for (var i = 0; i < ImagesParTrame && t * ImagesParTrame + i < images; i++)
            {
                var position = (double)(t * ImagesParTrame + i) * SonsSalon.Frequence / Frequence;
                var avant = (int)position;
                var apres = Math.Min(avant + 1, echantillons.Length - 1);
                var valeur = (float)((echantillons[avant] + (echantillons[apres] - echantillons[avant]) * (position - avant)) / 32768.0);
                trame[2 * i] = valeur;
                trame[2 * i + 1] = valeur;
            }
            trames[t] = trame;
        }
        return trames;
    }

    public void Dispose()
    {
        _lecteur?.Dispose();
        _lecteur = null;
    }
}
