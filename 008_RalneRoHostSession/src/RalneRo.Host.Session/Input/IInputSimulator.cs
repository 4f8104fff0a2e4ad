namespace RalneRo.Host.Session.Input;

using RalneRo.Protocol;

/// <summary>Simulation souris et clavier (Windows ; autres OS plus tard).</summary>
public interface IInputSimulator : IDisposable
{
    /// <summary>Déplace le pointeur en coordonnées globales.</summary>
    void DeplacerSouris(int xGlobal, int yGlobal);

    /// <summary>Déplace le pointeur en relatif.</summary>
    void DeplacerSourisRelative(int dx, int dy);

    /// <summary>Enfonce ou relâche un bouton de souris.</summary>
    void AppliquerBoutonSouris(MouseButtonButton bouton, bool enfonce);

    /// <summary>Transmet une rotation de molette, en clics discrets.</summary>
    void Molette(int delta);

    /// <summary>Enfonce ou relâche une touche au code virtuel donné.</summary>
    void AppliquerTouche(int virtualKey, bool enfonce);

    /// <summary>Transmet un texte hors pile des touches maintenues.</summary>
    void FrapperTexte(string texte);

    /// <summary>Relâche les touches et boutons maintenus.</summary>
    void RelacherTout();
}
