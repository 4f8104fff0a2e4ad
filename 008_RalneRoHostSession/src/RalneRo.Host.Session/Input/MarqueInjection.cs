namespace RalneRo.Host.Session.Input;

/// <summary>
/// Marque posée dans <c>dwExtraInfo</c> de chaque entrée que RalneRo injecte par
/// <c>SendInput</c> : le crochet clavier reconnaît ainsi ses propres injections parmi
/// celles des autres programmes.
/// </summary>
public static class MarqueInjection
{
    /// <summary>Valeur de la marque (« RLNR »).</summary>
    public static readonly nint Pointeur = 0x524C4E52;

    /// <summary>Vrai si l'information supplémentaire d'une entrée porte notre marque.</summary>
    public static bool EstLaNotre(nint extra) => extra == Pointeur;
}
