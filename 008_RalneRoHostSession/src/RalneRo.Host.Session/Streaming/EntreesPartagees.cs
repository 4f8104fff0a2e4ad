using RalneRo.Host.Session.Input;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Streaming;

/// <summary>
/// Entrées de plusieurs contrôleurs sur un même simulateur : les touches et
/// boutons tenus le sont par contrôleur, pour qu'un contrôleur qui part (ou
/// demande un relâchement) ne laisse rien d'enfoncé — sans relâcher ce qu'un
/// autre contrôleur tient encore.
/// </summary>
internal sealed class EntreesPartagees
{
    private readonly IInputSimulator _entree;
    private readonly object _verrou = new();
    private readonly Dictionary<string, HashSet<int>> _touches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<MouseButtonButton>> _boutons = new(StringComparer.Ordinal);

    public EntreesPartagees(IInputSimulator entree)
    {
        _entree = entree ?? throw new ArgumentNullException(nameof(entree));
    }

    public void DeplacerSouris(int x, int y)
    {
        lock (_verrou) _entree.DeplacerSouris(x, y);
    }

    public void DeplacerSourisRelative(int dx, int dy)
    {
        lock (_verrou) _entree.DeplacerSourisRelative(dx, dy);
    }

    public void Molette(int delta)
    {
        lock (_verrou) _entree.Molette(delta);
    }

    public void FrapperTexte(string texte)
    {
        lock (_verrou) _entree.FrapperTexte(texte);
    }

    public void AppliquerBoutonSouris(string? viewerId, MouseButtonButton bouton, bool enfonce)
    {
        lock (_verrou)
        {
            if (Appliquer(_boutons, Cle(viewerId), bouton, enfonce))
                _entree.AppliquerBoutonSouris(bouton, enfonce);
        }
    }

    public void AppliquerTouche(string? viewerId, int virtualKey, bool enfonce)
    {
        lock (_verrou)
        {
            if (Appliquer(_touches, Cle(viewerId), virtualKey, enfonce))
                _entree.AppliquerTouche(virtualKey, enfonce);
        }
    }

    /// <summary>Relâche tout (plus de lien avec aucun contrôleur).</summary>
    public void RelacherTout()
    {
        lock (_verrou)
        {
            _touches.Clear();
            _boutons.Clear();
            _entree.RelacherTout();
        }
    }

    /// <summary>Relâche ce que tient ce contrôleur seul.</summary>
    public void RelacherControleur(string? viewerId)
    {
        lock (_verrou)
        {
            var cle = Cle(viewerId);
            if (_touches.Remove(cle, out var touches))
                foreach (var touche in touches.Where(t => !TenuAilleurs(_touches, t)))
                    _entree.AppliquerTouche(touche, false);
            if (_boutons.Remove(cle, out var boutons))
                foreach (var bouton in boutons.Where(b => !TenuAilleurs(_boutons, b)))
                    _entree.AppliquerBoutonSouris(bouton, false);
        }
    }

    private static string Cle(string? viewerId) => viewerId ?? "";

    /// <summary>Note l'état ; vrai s'il faut l'injecter. Un appui est toujours
    /// injecté (répétition automatique) ; un relâchement seulement si aucun autre
    /// contrôleur ne tient la même touche.</summary>
    private static bool Appliquer<T>(Dictionary<string, HashSet<T>> tenues, string cle, T valeur, bool enfonce)
    {
        if (enfonce)
        {
            if (!tenues.TryGetValue(cle, out var ensemble))
                tenues[cle] = ensemble = [];
            ensemble.Add(valeur);
            return true;
        }
        if (tenues.TryGetValue(cle, out var siennes))
        {
            siennes.Remove(valeur);
            if (siennes.Count == 0) tenues.Remove(cle);
        }
        return !TenuAilleurs(tenues, valeur);
    }

    private static bool TenuAilleurs<T>(Dictionary<string, HashSet<T>> tenues, T valeur)
        => tenues.Values.Any(e => e.Contains(valeur));
}
