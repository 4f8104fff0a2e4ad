namespace RalneRo.Controller.Core.Salon;

/// <summary>
/// Ramène un keyCode de télécommande au même vocabulaire que le pavé.
/// </summary>
public static class TraducteurTelecommande
{
    /// <summary>
    /// Switch arms are tried in order, so BoutonMode and in-game Retour must stay before the enJeu
    /// catch-all. Outside play Retour maps to Retour, not Guide.
    /// </summary>
    public const int Retour = 4;
    public const int Haut = 19, Bas = 20, Gauche = 21, Droite = 22, Centre = 23;
    public const int Entree = 66;
    public const int Menu = 82, PagePrecedente = 92, PageSuivante = 93;
    /// <summary>
    /// Several codes share one command: Centre, Entree, EntreePave and BoutonA all give Valider.
    /// </summary>
    public const int BoutonA = 96, BoutonB = 97, BoutonX = 99, BoutonY = 100;
    public const int BoutonL1 = 102, BoutonR1 = 103, BoutonMode = 110;
    public const int Echap = 111;
    public const int EntreePave = 160;

    /// <summary>
    /// <c>null</c> pour un code sans rôle. En jeu, seuls <see cref="BoutonMode"/> et
    /// <see cref="Retour"/> sont entendus, et tous deux ouvrent le Guide.
    /// </summary>
    public static CommandeSalon? Traduire(int code, bool enJeu) => code switch
    {
        BoutonMode => CommandeSalon.Guide,
        Retour when enJeu => CommandeSalon.Guide,
        _ when enJeu => null,
        Haut => CommandeSalon.Haut,
        Bas => CommandeSalon.Bas,
        Gauche => CommandeSalon.Gauche,
        Droite => CommandeSalon.Droite,
        Centre or Entree or EntreePave or BoutonA => CommandeSalon.Valider,
        Retour or BoutonB or Echap => CommandeSalon.Retour,
        BoutonX => CommandeSalon.Action,
        Menu or BoutonY => CommandeSalon.Option,
        PagePrecedente or BoutonL1 => CommandeSalon.PagePrecedente,
        PageSuivante or BoutonR1 => CommandeSalon.PageSuivante,
        _ => null,
    };

    /// <summary>Seules les quatre flèches se répètent au maintien.</summary>
    public static bool SeRepete(CommandeSalon commande) => commande <= CommandeSalon.Droite;
}
