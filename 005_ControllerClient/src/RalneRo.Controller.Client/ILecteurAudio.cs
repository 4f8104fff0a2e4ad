using RalneRo.Controller.Core.Session;

namespace RalneRo.Controller.Client;

/// <summary>
/// Sortie audio de l'hôte : puise les trames décodées dans un tampon anti-gigue et les
/// joue.
/// </summary>
public interface ILecteurAudio : IDisposable
{
    /// <summary>
    /// Plays frames drawn from the given jitter buffer until Arreter is called.
    /// </summary>
    void Demarrer(TamponAntiGigue source);
    void Arreter();
}
