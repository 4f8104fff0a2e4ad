/*
 * Catches a paste shortcut while files are pending, and tracks held keys so the shortcut can be
 * replayed afterwards. Touche runs for each key event and either passes it on, withholds it or
 * starts a paste. Passed-on events update the held set, which decides which modifier formed the
 * shortcut. Terminer ends the paste and returns the events to replay. All state is guarded by one
 * lock.
 */
using System.Linq;

namespace RalneRo.Controller.Client.PressePapiers;
public sealed class CollageAuDistant
{
    public const int ToucheV = 0x56;
    public const int ToucheInser = 0x2D;
    private static readonly int[] Ctrl = { 17, 162, 163 };
    private static readonly int[] Maj = { 16, 160, 161 };
    private static readonly int[] Alt = { 18, 164, 165 };
    private static readonly int[] Win = { 91, 92 };
    /// <summary>
    /// Rejouer stays true until a non-modifier key press or AutreEntree arrives during the paste.
    /// </summary>
    private sealed class Collage(int touche, int modificateur)
    {
        public int Touche { get; } = touche;
        public int Modificateur { get; } = modificateur;
        public bool Rejouer { get; set; } = true;
    }
    private readonly object _verrou = new();
    private readonly HashSet<int> _tenues = new();
    private Collage? _enCours;
    public bool EnCours { get { lock (_verrou) return _enCours != null; } }
    public static bool EstModificateur(int vk) => Ctrl.Contains(vk) || Maj.Contains(vk) || Alt.Contains(vk) || Win.Contains(vk);
    /// <summary>
    /// A paste starts only on a key press, with files pending and a valid modifier held, and that
    /// press is not recorded as held. During a paste, other keys still pass and are recorded.
    /// </summary>
    public DecisionTouche Touche(int vk, bool enfonce, bool fichiersEnAttente)
    {
        lock (_verrou)
        {
            if (_enCours is { } en)
            {
                // La touche du collage n'est pas transmise : elle est consommée ici, appuyée comme relâchée
                if (vk == en.Touche) return DecisionTouche.Retenir;
                // Une autre touche qu'un modificateur : l'utilisateur reprend la main
                if (enfonce && !EstModificateur(vk)) en.Rejouer = false;
            }
            else if (enfonce && fichiersEnAttente && ModificateurDuCollage(vk) is { } modificateur)
            {
                _enCours = new Collage(vk, modificateur);
                return DecisionTouche.Coller;
            }
            Noter(vk, enfonce);
            return DecisionTouche.Transmettre;
        }
    }
    public void AutreEntree()
    {
        lock (_verrou) { if (_enCours is { } en) en.Rejouer = false; }
    }
    public void Noter(int vk, bool enfonce)
    {
        lock (_verrou)
        {
            if (enfonce) _tenues.Add(vk); else _tenues.Remove(vk);
        }
    }
    public void Vider() { lock (_verrou) _tenues.Clear(); }
    /// <summary>
    /// Replays only on success when nothing cancelled it. Example: with Ctrl still held it returns
    /// V down, V up; with Ctrl released it returns Ctrl down, V down, V up, Ctrl up, using the
    /// recorded Ctrl code.
    /// </summary>
    public IReadOnlyList<(int Vk, bool Enfonce)> Terminer(bool succes, out bool rejoue)
    {
        lock (_verrou)
        {
            var en = _enCours;
            _enCours = null;
            rejoue = succes && en is { Rejouer: true };
            if (!rejoue) return Array.Empty<(int, bool)>();
            var ouvrant = Groupe(en!.Modificateur).Any(_tenues.Contains);
            var sequence = new List<(int, bool)>(4);
            if (!ouvrant) sequence.Add((en.Modificateur, true));
            sequence.Add((en.Touche, true));
            sequence.Add((en.Touche, false));
            if (!ouvrant) sequence.Add((en.Modificateur, false));
            return sequence;
        }
    }
    /// <summary>
    /// Any held Alt or Win blocks a paste. Ctrl+V takes priority over Shift+Insert, and the first
    /// held code of the group, in array order, is returned.
    /// </summary>
    private int? ModificateurDuCollage(int vk)
    {
        var ctrl = Ctrl.Any(_tenues.Contains);
        var maj = Maj.Any(_tenues.Contains);
        var alt = Alt.Any(_tenues.Contains);
        var win = Win.Any(_tenues.Contains);
        if (alt || win) return null;
        if (vk == ToucheV && ctrl) return Ctrl.First(_tenues.Contains);
        if (vk == ToucheInser && maj && !ctrl) return Maj.First(_tenues.Contains);
        return null;
    }
    /// <summary>
    /// Any code outside the Ctrl, Shift and Alt groups maps to the Win group.
    /// </summary>
    private static int[] Groupe(int modificateur) => Ctrl.Contains(modificateur) ? Ctrl : Maj.Contains(modificateur) ? Maj : Alt.Contains(modificateur) ? Alt : Win;
}
