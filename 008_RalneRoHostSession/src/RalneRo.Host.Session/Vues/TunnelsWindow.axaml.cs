/*
 * Shows the port-forwarding tunnels of one controller session, and lets the user add or remove
 * them. Until Brancher attaches a session, every handler returns early. Once attached, the
 * session's change events post a full rebuild of the rows to the UI thread. A one-second timer
 * then updates the existing rows in place, matched by tunnel Id. Closing the window stops the
 * timer and unsubscribes both events. The input form validates the two ports, builds a
 * DefinitionTunnel and hands it to the session's tunnel list, whose Change event then triggers the
 * rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RalneRo.Controller.Client;
using RalneRo.Controller.Client.Tunnels;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Vues;

/// <summary>Gestion des tunnels de redirection de la session en cours.</summary>
public partial class TunnelsWindow : Window
{
    /// <summary>
    /// Stays null until Brancher runs, which is why every handler starts with a null check.
    /// </summary>
    private ControllerSession? _session;
    /// <summary>
    /// Maps each tunnel Id to its displayed row. Reconstruire refills it and Rafraichir only reads
    /// it, so a tunnel that appears between two Change events gets no row until the next rebuild.
    /// </summary>
    private readonly Dictionary<uint, LigneTunnel> _lignes = new();
    /// <summary>
    /// Created stopped; Brancher starts it and Debrancher stops it.
    /// </summary>
    private readonly DispatcherTimer _minuterie = new() { Interval = TimeSpan.FromSeconds(1) };

    public TunnelsWindow()
    {
        InitializeComponent();
        _minuterie.Tick += (_, _) => Rafraichir();
        // Unsubscribing on close means the session stops calling into a window that no longer
        // exists.
        Closed += (_, _) => Debrancher();
        // Runs before any session is attached, so the labels fall back to the generic
        // remote-machine wording.
        MAJAide();
    }

    /// <summary>Rattache la fenêtre à une session et peuple la vue depuis le journal actuel.</summary>
    public void Brancher(ControllerSession session)
    {
        _session = session;
        TitreText.Text = "Tunnels — " + session.NomMachine;
        Title = "RalneRo — Tunnels (" + session.NomMachine + ")";
        SensLocalItem.Content = "Utiliser ici un service de " + session.NomMachine;
        SensDistantItem.Content = "Partager un service d'ici avec " + session.NomMachine;
        MAJAide();
        // Both events share one handler, and Debrancher removes both.
        session.Tunnels.Change += SurChange;
        session.TunnelsDisponiblesChange += SurChange;
        // The rows are built before the timer starts, so the first Rafraichir already finds
        // entries in _lignes.
        Reconstruire();
        _minuterie.Start();
    }

    private void Debrancher()
    {
        _minuterie.Stop();
        if (_session is not null)
        {
            _session.Tunnels.Change -= SurChange;
            _session.TunnelsDisponiblesChange -= SurChange;
        }
    }

    // ---------------------------------------------------------------- liste

    private void SurChange() => Dispatcher.UIThread.Post(Reconstruire);

    private void Reconstruire()
    {
        if (_session is null)
        {
            return;
        }
        // The banner is shown whenever the session reports tunnels as unavailable, even if older
        // tunnels are still listed.
        BandeauInterdit.IsVisible = !_session.TunnelsDisponibles;
        IReadOnlyList<InstantaneTunnel> tunnels = _session.Tunnels.Instantane();
        // The panel and the map are cleared together so that every row in the map is also on
        // screen.
        ListeTunnels.Children.Clear();
        _lignes.Clear();
        foreach (InstantaneTunnel t in tunnels)
        {
            // The delete callback captures the Id of this iteration's tunnel, so each button
            // removes its own tunnel.
            LigneTunnel ligne = new(t, _session.NomMachine, () => Supprimer(t.Id));
            _lignes[t.Id] = ligne;
            ListeTunnels.Children.Add(ligne.Carte);
        }
        VideText.IsVisible = tunnels.Count == 0;
    }

    /// <summary>Met à jour les lignes déjà affichées (compteurs, états) sans tout reconstruire.</summary>
    private void Rafraichir()
    {
        if (_session is null)
        {
            return;
        }
        // A tunnel with no row yet is skipped, and a row whose tunnel has gone stays until the
        // next Reconstruire.
        foreach (InstantaneTunnel t in _session.Tunnels.Instantane())
        {
            if (_lignes.TryGetValue(t.Id, out LigneTunnel? ligne))
            {
                ligne.Mettre(t);
            }
        }
    }

    /// <summary>
    /// Nothing is updated here; the removal shows up when the tunnel list raises Change and the
    /// rows are rebuilt.
    /// </summary>
    private void Supprimer(uint id) => _session?.Tunnels.Supprimer(id);

    // ---------------------------------------------------------------- saisie

    private void SurSensChange(object? sender, SelectionChangedEventArgs e) => MAJAide();

    /// <summary>
    /// Index 1 means remote-to-local; any other index, including -1 or a combo that does not exist
    /// yet, means local-to-remote.
    /// </summary>
    private SensTunnel SensChoisi =>
        SensCombo?.SelectedIndex == 1 ? SensTunnel.DistantVersLocal : SensTunnel.LocalVersDistant;

    /// <summary>
    /// Libellés d'adresses vus depuis cette fenêtre. Quel que soit le sens, « ici » désigne
    /// toujours CE poste et « la machine » désigne toujours l'autre bout : c'est ce qu'on
    /// a souvent, justement, du mal à déterminer. Le texte de point de vue ci-dessous en
    /// reste le commentaire, mais nomme chaque adresse par son lieu.
    /// </summary>
    private void MAJAide()
    {
        // Returns while the named controls are still null, because this method also runs from the
        // constructor and from the selection handler.
        if (AideText is null)
        {
            return;
        }
        bool local = SensChoisi == SensTunnel.LocalVersDistant;
        // Falls back to a generic name when no session is attached yet.
        string autre = _session?.NomMachine ?? "la machine distante";
        LibelleEcoute.Text = local ? "Adresse ouverte sur ce poste" : "Adresse ouverte sur " + autre;
        LibelleCible.Text = local ? "Service, vu depuis " + autre : "Service, vu depuis ce poste";
        HoteCibleBox.PlaceholderText = local
            ? "127.0.0.1 = " + autre + " elle-même"
            : "127.0.0.1 = ce poste";
        // The tooltips repeat the label texts just set, so they stay in step with the chosen
        // direction.
        ToolTip.SetTip(LibelleEcoute, LibelleEcoute.Text);
        ToolTip.SetTip(LibelleCible, LibelleCible.Text);
        ToolTip.SetTip(HoteCibleBox, HoteCibleBox.PlaceholderText);
        AideText.Text = local
            ? $"Pour atteindre depuis ce poste un service qui tourne sur {autre} (site web, base de données, bureau à distance…). " +
              $"Exemple : un site sur le port 1180 de {autre} → adresse 127.0.0.1, port 1180, service 127.0.0.1 port 1180 ; " +
              "ouvrez ensuite http://127.0.0.1:1180 dans le navigateur DE CE POSTE."
            : $"Pour qu'un programme de {autre} atteigne un service de ce poste ou de votre réseau. {autre} ouvre l'adresse " +
              $"indiquée (127.0.0.1 par défaut : utilisable depuis {autre} seulement) et chaque connexion est relayée vers le service, joint depuis ce poste.";
    }

    private void SurAjouter(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        // Any error left over from a previous attempt is hidden before the new one is validated.
        ErreurText.IsVisible = false;
        // Port d'écoute vide → on le laisse choisir (libre côté controlé) puis on
        // affiche le port retenu dans la ligne du tunnel.
        if (!LirePort(PortEcouteBox.Text, zeroAutorise: true, out ushort pe))
        {
            Erreur("Port d'écoute invalide (1 à 65535, ou vide pour un port libre).");
            return;
        }
        if (!LirePort(PortCibleBox.Text, zeroAutorise: false, out ushort pc))
        {
            Erreur("Port de destination invalide (1 à 65535).");
            return;
        }
        DefinitionTunnel definition = new(
            SensChoisi,
            ProtocoleCombo.SelectedIndex == 1 ? ProtocoleTunnel.Udp : ProtocoleTunnel.Tcp,
            AdresseEcouteBox.Text?.Trim() ?? "",
            pe,
            string.IsNullOrWhiteSpace(HoteCibleBox.Text) ? "127.0.0.1" : HoteCibleBox.Text.Trim(),
            pc);
        try
        {
            // Tunnel local avec port d'écoute auto : on tente d'abord le même numéro que
            // le service, s'il est libre sur ce poste — c'est celui qu'attend l'utilisateur.
            if (definition.Sens == SensTunnel.LocalVersDistant && pe == 0)
            {
                try
                {
                    // The with expression copies the definition and changes only PortEcoute; the
                    // original keeps 0 for the fallback.
                    _session.Tunnels.Ajouter(definition with { PortEcoute = pc });
                    ViderSaisie();
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Déjà occupé sur ce poste : on laisse le controlé choisir.
                }
            }
            // An ArgumentException from the first attempt is not caught by the inner handler, so
            // it reaches the outer catch and no fallback is tried.
            _session.Tunnels.Ajouter(definition);
            ViderSaisie();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Erreur(ex.Message);
        }
    }

    /// <summary>
    /// Only the ports and the target host are cleared; direction, protocol and listen address stay
    /// for the next entry.
    /// </summary>
    private void ViderSaisie()
    {
        PortEcouteBox.Text = "";
        PortCibleBox.Text = "";
        HoteCibleBox.Text = "";
    }

    /// <summary>
    /// Trims the text, then parses with NumberStyles.None, so "+80", "8 0" and "1,000" fail. A
    /// value above 65535 overflows ushort and fails. "0" is accepted only when zeroAutorise is
    /// true, and an empty field returns zeroAutorise with port 0.
    /// </summary>
    private static bool LirePort(string? texte, bool zeroAutorise, out ushort port)
    {
        port = 0;
        texte = texte?.Trim() ?? "";
        if (texte.Length == 0)
        {
            return zeroAutorise; // port d'écoute vide = laisser le système choisir
        }
        return ushort.TryParse(texte, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out port) &&
               (port > 0 || zeroAutorise);
    }

    private void Erreur(string texte)
    {
        ErreurText.Text = texte;
        ErreurText.IsVisible = true;
    }

    /// <summary>
    /// Escape closes the window, and the base handler still runs for every key.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
        base.OnKeyDown(e);
    }

    // ---------------------------------------------------------------- affichage

    internal static string Taille(long octets) => octets switch
    {
        < 1024 => $"{octets} o",
        < 1024 * 1024 => $"{octets / 1024.0:0.#} Ko",
        < 1024L * 1024 * 1024 => $"{octets / (1024.0 * 1024):0.#} Mo",
        _ => $"{octets / (1024.0 * 1024 * 1024):0.##} Go",
    };

    /// <summary>Ligne d'affichage d'un tunnel, avec mise à jour en place.</summary>
    private sealed class LigneTunnel
    {
        /// <summary>
        /// Name of the remote machine, used in the reach line built by Mettre.
        /// </summary>
        private readonly string _machine;
        /// <summary>
        /// These text blocks are created once with the row; Mettre only rewrites their content.
        /// </summary>
        private readonly TextBlock _trajet = Texte("", mono: true, gras: true);
        private readonly TextBlock _portee = Texte("", discret: true);
        private readonly TextBlock _etat = Texte("");
        private readonly TextBlock _compteurs = Texte("", discret: true);
        private readonly TextBlock _incident = Texte("");
        public Border Carte { get; }

        /// <summary>
        /// Builds the row's fixed layout. The direction and protocol badges are set only here,
        /// while all the text that changes is written by Mettre.
        /// </summary>
        public LigneTunnel(InstantaneTunnel t, string machineDistante, Action supprimer)
        {
            _machine = machineDistante;
            DefinitionTunnel d = t.Definition;

            // The incident text wraps instead of using the ellipsis that Texte sets by default, so
            // long error messages stay fully readable.
            _incident.Classes.Add("avert");
            _incident.TextWrapping = TextWrapping.Wrap;
            _incident.TextTrimming = Avalonia.Media.TextTrimming.None;

            StackPanel haut = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            haut.Children.Add(Pastille(d.Sens == SensTunnel.LocalVersDistant ? "Ici → " + machineDistante : machineDistante + " → ici"));
            haut.Children.Add(Pastille(d.Protocole == ProtocoleTunnel.Tcp ? "TCP" : "UDP"));
            haut.Children.Add(_trajet);

            StackPanel bas = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
            bas.Children.Add(_etat);
            bas.Children.Add(_compteurs);

            StackPanel corps = new() { Spacing = 4 };
            corps.Children.Add(haut);
            corps.Children.Add(_portee);
            corps.Children.Add(bas);
            corps.Children.Add(_incident);

            Button bSupprimer = new() { Content = "Supprimer", VerticalAlignment = VerticalAlignment.Center };
            bSupprimer.Classes.Add("bouton-fantome");
            bSupprimer.Click += (_, _) => supprimer();
            ToolTip.SetTip(bSupprimer, "Ferme l'écoute et coupe les connexions de ce tunnel");

            // The body takes the remaining width and the delete button only its own width.
            Grid ligne = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            ligne.Children.Add(corps);
            Grid.SetColumn(bSupprimer, 1);
            ligne.Children.Add(bSupprimer);

            Carte = new Border { Child = ligne, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(8) };
            Carte.Classes.Add("carte");
            // Fills in all the changing text so that a new row is complete right away.
            Mettre(t);
        }

        public void Mettre(InstantaneTunnel t)
        {
            DefinitionTunnel d = t.Definition;
            bool local = d.Sens == SensTunnel.LocalVersDistant;
            // An empty listen address is shown as 127.0.0.1.
            string hote = d.AdresseEcoute.Length == 0 ? "127.0.0.1" : d.AdresseEcoute;
            ushort portAffiche = t.PortEffectif != 0 ? t.PortEffectif : d.PortEcoute;
            string bout = hote + ":" + (portAffiche == 0 ? "auto" : portAffiche.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _trajet.Text = $"{bout}  →  {d.HoteCible}:{d.PortCible}";
            ToolTip.SetTip(_trajet, _trajet.Text);

            // Portée : d'un coup d'œil, l'utilisateur sait qui de lui ou du distant peut joindre l'adresse ouverte.
            string depuis = local ? "ce poste" : _machine;
            string versQui = local ? _machine : "ce poste";
            bool loopback;
            loopback = hote.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                       (System.Net.IPAddress.TryParse(hote.Trim('[', ']'), out System.Net.IPAddress? ip) &&
                        System.Net.IPAddress.IsLoopback(ip));
            _portee.Text = $"À utiliser sur {depuis} : {bout}{(loopback ? " (depuis " + depuis + " seulement)" : "")} · " +
                           $"relayé vers {d.HoteCible}:{d.PortCible} vu depuis {versQui}";

            _etat.Text = t.Etat;
            // The warning class is added while the tunnel is inactive and removed once it becomes
            // active again.
            _etat.Classes.Set("avert", !t.Actif);
            _compteurs.Text =
                $"{t.Connexions} en cours · {t.ConnexionsTotales} au total · " +
                $"{Taille(t.OctetsEnvoyes)} envoyés / {Taille(t.OctetsRecus)} reçus";
            _incident.Text = t.DernierIncident is null ? "" : "Dernier échec : " + t.DernierIncident;
            // The incident line takes no space at all when there is no incident.
            _incident.IsVisible = t.DernierIncident is not null;
        }

        private static Border Pastille(string texte)
        {
            Border b = new() { Child = Texte(texte), Padding = new Thickness(9, 2) };
            b.Classes.Add("puce");
            return b;
        }

        /// <summary>
        /// Shared text factory: size 12.5 with ellipsis by default; the discret option switches to
        /// the muted class and size 11.5.
        /// </summary>
        private static TextBlock Texte(string texte, bool mono = false, bool gras = false, bool discret = false)
        {
            TextBlock t = new() { Text = texte, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            t.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            if (mono)
            {
                t.Classes.Add("mono");
            }
            if (gras)
            {
                t.FontWeight = FontWeight.SemiBold;
            }
            if (discret)
            {
                t.Classes.Add("doux");
                t.FontSize = 11.5;
            }
            return t;
        }
    }
}
