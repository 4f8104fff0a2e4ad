/*
 * Stands in for input injection by logging each requested mouse move, button, wheel, key or text
 * action at Information level instead of performing it.
 */
using RalneRo.Host.Session.Input;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Diagnostic;

/// <summary>
/// Simulateur de repli : n'injecte rien, et le <b>dit</b> dans le journal.
/// </summary>
public sealed class EntreeSimulateurJournalisee : IInputSimulator, IDisposable {
    private readonly ILogger _logger;

    public EntreeSimulateurJournalisee(ILogger logger) => _logger = logger;

    public void DeplacerSouris(int xGlobal, int yGlobal) => _logger.LogInformation("Entrée (simulée) : souris ({X},{Y})", xGlobal, yGlobal);
    public void DeplacerSourisRelative(int dx, int dy) => _logger.LogInformation("Entrée (simulée) : souris relative ({Dx},{Dy})", dx, dy);
    /// <summary>
    /// The boolean becomes the word "pressé" or "relâché", so each log line reads as a press or a
    /// release.
    /// </summary>
    public void AppliquerBoutonSouris(MouseButtonButton bouton, bool enfonce) => _logger.LogInformation("Entrée (simulée) : bouton {Bouton} {Etat}", bouton, enfonce ? "pressé" : "relâché");
    public void Molette(int delta) => _logger.LogInformation("Entrée (simulée) : molette {Delta}", delta);
    /// <summary>
    /// The key code is shown in hex with at least two digits, so 13 logs as 0x0D.
    /// </summary>
    public void AppliquerTouche(int virtualKey, bool enfonce) => _logger.LogInformation("Entrée (simulée) : touche 0x{Vk:X2} {Etat}", virtualKey, enfonce ? "pressée" : "relâchée");
    /// <summary>
    /// Only the text's length is logged, never its content.
    /// </summary>
    public void FrapperTexte(string texte) => _logger.LogInformation("Entrée (simulée) : texte de {Longueur} caractère(s)", texte.Length);
    public void RelacherTout() => _logger.LogInformation("Entrée (simulée) : relâche générale");
    /// <summary>
    /// Holds nothing to release, so Dispose is empty.
    /// </summary>
    public void Dispose() { }
}
