namespace RalneRo.Host.Session.Vues;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using RalneRo.Controller.Client.PressePapiers;

// Les fenetres de copie de fichiers. Elles n'appartiennent a aucune autre
// fenetre. On centralise donc ici la creation, le placement et la
// disparition des fenetres de copie, quelle que soit la vue a l'origine de
// la copie.
public static class FenetresCopie
{
    /// <summary>
    /// Keyed by transfer number. Only touched on the UI thread, because Afficher is always posted
    /// through the dispatcher and Closed fires there too.
    /// </summary>
    private static readonly Dictionary<uint, CopieFichiersWindow> Ouvertes = new();

    // A appeler une fois. Le deroulement remonte par SuiviCopies est
    // repris sur le thread de l'UI.
    public static void Installer()
    {
        SuiviCopies.Afficheur = (p, annuler) =>
            Dispatcher.UIThread.Post(() => Afficher(p, annuler));
    }

    private static void Afficher(ProgressionCopie p, Action<uint> annuler)
    {
        if (Ouvertes.TryGetValue(p.Transfert, out var existante))
        {
            existante.Afficher(p);
            return;
        }

        // Une progression isolee (copie d'achevement tardif) ne recree pas
        // une fenetre deja fermee pour l'utilisateur.
        if (p.Etat != Controller.Client.PressePapiers.EtatCopie.EnCours)
            return;

        var fenetre = new CopieFichiersWindow(p, annuler);

        Ouvertes[p.Transfert] = fenetre;
        fenetre.Closed += (_, _) =>
        {
            Ouvertes.Remove(p.Transfert);
            Replacer();
        };
        fenetre.Show();
        Replacer();
    }

    // Les copies s'empilent depuis le coin bas-droite de l'ecran principal.
    // On replace tout a chaque ajout / fermeture pour rester serre.
    private static void Replacer()
    {
        var decalage = 0;
        foreach (var f in Ouvertes.Values)
        {
            // Dimensions logiques (DIP) : la fenetre n'est pas encore mesuree
            // des l'ouverture, donc on ne se fie pas a Bounds (0) - Width et
            // Height sont deja en unites logiques.
            var ecran = f.Screens.Primary ?? f.Screens.All.FirstOrDefault();
            // A window with no screen keeps its place and adds nothing to the offset, so the next
            // one takes its slot.
            if (ecran == null)
                continue;

            var zone = ecran.WorkingArea;
            var k = ecran.Scaling;
            var l = (int)(f.Width * k);
            // Falls back to 190 DIP until measured. At a scaling of 1.5 that is 285 physical
            // pixels.
            var h = (int)((f.Bounds.Height > 0 ? f.Bounds.Height : 190) * k);
            const int marge = 16;

            // Position is in physical pixels, so the 16 DIP margin becomes 24 px at a scaling of
            // 1.5.
            f.Position = new PixelPoint(zone.Right - l - (int)(marge * k), zone.Bottom - h - (int)(marge * k) - decalage);
            // The next window sits above this one, with an 8 DIP gap.
            decalage += h + (int)(8 * k);
        }
    }
}
