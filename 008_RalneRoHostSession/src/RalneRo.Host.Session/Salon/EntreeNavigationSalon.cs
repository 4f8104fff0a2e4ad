using System.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RalneRo.Controller.Core.Salon;
using RalneRo.Controller.Salon;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Linux;

namespace RalneRo.Host.Session.Salon;

/// <summary>
/// Les commandes de navigation du Salon : le clavier de sa fenêtre, ramené aux codes de la
/// télécommande (<see cref="TraducteurTelecommande"/>), et les manettes de ce poste (XInput sous
/// Windows, evdev sous Linux) lues par <see cref="TraducteurManette"/>. En jeu, seul le Guide
/// est encore entendu : le reste va au jeu.
/// </summary>
internal sealed class EntreeNavigationSalon : IEntreeNavigation, IDisposable
{
    // Un relevé des manettes toutes les 16 ms.
    private const int PeriodeMs = 16;

    // Une manette absente est re-cherchée à ce rythme.
    private const long SondeVidesMs = 1000;

    private readonly ISourceManettes? _source;
    private readonly TraducteurManette[] _traducteurs = [new(), new(), new(), new()];
    private readonly HashSet<Key> _enfoncees = [];
    private Thread? _fil;
    private volatile bool _actif;
    private volatile bool _enJeu;

    public event Action<CommandeSalon>? Commande;

    /// <param name="clavier">La fenêtre dont le clavier navigue.</param>
    public EntreeNavigationSalon(InputElement clavier)
    {
        clavier.AddHandler(InputElement.KeyDownEvent, SurToucheEnfoncee, RoutingStrategies.Bubble);
        clavier.AddHandler(InputElement.KeyUpEvent, (_, e) => _enfoncees.Remove(e.Key), RoutingStrategies.Bubble, true);
        _source = OperatingSystem.IsWindows() ? new SourceXInput()
            : OperatingSystem.IsLinux() ? new SourceEvdev() : null;
    }

    /// <summary>Le jeu a la manette (<see cref="PresentateurSalon.ManetteAuJeu"/>).</summary>
    public bool EnJeu
    {
        get => _enJeu;
        set => _enJeu = value;
    }

    /// <summary>
    /// Code de télécommande d'une touche du clavier : flèches, Entrée, Échap et
    /// Retour arrière, Page précédente / suivante, la touche Menu, et Ctrl + Alt + M pour le
    /// Guide, comme dans une session.
    /// </summary>
    internal static int? CodeTelecommande(Key touche, KeyModifiers modificateurs) => touche switch
    {
        Key.Up => TraducteurTelecommande.Haut,
        Key.Down => TraducteurTelecommande.Bas,
        Key.Left => TraducteurTelecommande.Gauche,
        Key.Right => TraducteurTelecommande.Droite,
        Key.Enter => TraducteurTelecommande.Entree,
        Key.Escape => TraducteurTelecommande.Echap,
        Key.Back => TraducteurTelecommande.Retour,
        Key.PageUp => TraducteurTelecommande.PagePrecedente,
        Key.PageDown => TraducteurTelecommande.PageSuivante,
        Key.Apps => TraducteurTelecommande.Menu,
        Key.M when (modificateurs & (KeyModifiers.Control | KeyModifiers.Alt)) == (KeyModifiers.Control | KeyModifiers.Alt)
            => TraducteurTelecommande.BoutonMode,
        _ => null,
    };

    private void SurToucheEnfoncee(object? sender, KeyEventArgs e)
    {
        // Une touche déjà prise par la vue (Entrée ou Retour arrière du pavé de saisie) ne
        // navigue pas.
        if (e.Handled || CodeTelecommande(e.Key, e.KeyModifiers) is not { } code)
        {
            return;
        }
        var repetition = !_enfoncees.Add(e.Key);
        if (TraducteurTelecommande.Traduire(code, _enJeu) is not { } commande)
        {
            return;
        }
        e.Handled = true;
        if (!repetition || TraducteurTelecommande.SeRepete(commande))
        {
            Commande?.Invoke(commande);
        }
    }

    /// <summary>Commence la lecture des manettes.</summary>
    public void Demarrer()
    {
        if (_source is null || _actif)
        {
            return;
        }
        _actif = true;
        _fil = new Thread(Boucle) { IsBackground = true, Name = "RalneRo.NavigationSalon" };
        _fil.Start();
    }

    private void Boucle()
    {
        var chrono = Stopwatch.StartNew();
        var prochaineSonde = new long[_traducteurs.Length];
        while (_actif)
        {
            var maintenant = chrono.Elapsed;
            for (var index = 0; index < _traducteurs.Length && _actif; index++)
            {
                if ((long)maintenant.TotalMilliseconds < prochaineSonde[index])
                {
                    continue;
                }
                var etat = _source!.Lire(index);
                if (etat is null)
                {
                    prochaineSonde[index] = (long)maintenant.TotalMilliseconds + SondeVidesMs;
                }
                foreach (var commande in _traducteurs[index].Lire(etat, maintenant, _enJeu))
                {
                    Dispatcher.UIThread.Post(() => Commande?.Invoke(commande));
                }
            }
            Thread.Sleep(PeriodeMs);
        }
    }

    public void Dispose()
    {
        _actif = false;
        _fil?.Join(TimeSpan.FromSeconds(1));
        _fil = null;
        if (OperatingSystem.IsLinux() && _source is SourceEvdev evdev)
        {
            evdev.Dispose();
        }
    }
}
