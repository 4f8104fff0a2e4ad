/*
 * Builds the salon screen as one panel that stacks the page backdrop with the home and library
 * views, then the message, the input pad and the menu as overlays. Afficher switches which page
 * shows. Router sends each command to the first layer that wants it: the open menu, then Guide
 * opening the menu, then the pad, then the message, and finally the current page. A sound plays
 * when the command was handled, and hit testing is switched off during play unless an overlay is
 * showing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RalneRo.Controller.Client;
using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

public sealed class RacineSalon : Panel
{
    public RacineSalon(FormeSalon forme)
    {
        Forme = forme;
        Accueil = new VueAccueilSalon(forme);
        Bibliotheque = new VueBibliotheque(forme) { IsVisible = false };
        Message = new MessageSalon(forme);
        Pave = new PaveSaisie(forme);
        Menu = new MenuGuide(forme);

        // Both views share one backdrop panel, so a single visibility switch hides the views and
        // the backdrop together during play.
        var fondPages = new Panel { Background = ThemeSalon.Fond };
        fondPages.Children.Add(new Border { Background = ThemeSalon.Lueur });
        fondPages.Children.Add(Accueil);
        fondPages.Children.Add(Bibliotheque);
        _fondPages = fondPages;

        // Later children draw on top, so the menu covers the pad, which covers the message, which
        // covers the pages.
        Children.Add(_fondPages);
        Children.Add(Message);
        Children.Add(Pave);
        Children.Add(Menu);
        Background = Brushes.Transparent;
    }

    private readonly Panel _fondPages;

    public FormeSalon Forme { get; }

    public void DefinirZoneSure(Thickness zoneSure)
    {
        Accueil.DefinirZoneSure(zoneSure);
        Bibliotheque.DefinirZoneSure(zoneSure);
        Menu.DefinirZoneSure(zoneSure);
    }

    public ISonsSalon? Sons { get; set; }
    public VueAccueilSalon Accueil { get; }
    public VueBibliotheque Bibliotheque { get; }
    public MessageSalon Message { get; }
    public PaveSaisie Pave { get; }
    public MenuGuide Menu { get; }
    public PageSalon Page { get; private set; }

    /// <summary>
    /// For PageSalon.Jeu both views and the backdrop are hidden, and the transparency is recomputed
    /// so input reaches what lies below.
    /// </summary>
    public void Afficher(PageSalon page)
    {
        Page = page;
        Accueil.IsVisible = page == PageSalon.Accueil;
        Bibliotheque.IsVisible = page == PageSalon.Bibliotheque;
        _fondPages.IsVisible = page != PageSalon.Jeu;
        MAJTransparence();
    }

    public bool Router(CommandeSalon commande, System.Action ouvrirMenu)
    {
        // While the menu is open, Guide also goes to Menu.Commande, which closes it; with the menu
        // closed, Guide runs ouvrirMenu instead.
        var traitee = Menu.Ouvert ? Menu.Commande(commande)
            : commande == CommandeSalon.Guide ? Ouvrir()
            : Pave.Affiche ? Pave.Commande(commande)
            : Message.Affiche ? Message.Commande(commande)
            : Page switch
            {
                PageSalon.Accueil => Accueil.Commande(commande),
                PageSalon.Bibliotheque => Bibliotheque.Commande(commande),
                _ => false
            };
        // Handling a command can open or close an overlay, so hit testing is refreshed after every
        // command.
        MAJTransparence();
        if (traitee && SonsSalon.Pour(commande) is { } son)
        {
            // A failing player is ignored, and the command still counts as handled.
            try { Sons?.Jouer(son); }
            catch (System.Exception) { /* sans son, le menu reste intégralement fonctionnel */ }
        }
        return traitee;

        bool Ouvrir() { ouvrirMenu(); return true; }
    }

    public bool CapteLesEntrees => Page != PageSalon.Jeu || Menu.Ouvert || Pave.Affiche || Message.Affiche;

    public void MAJTransparence() => IsHitTestVisible = CapteLesEntrees;
}
