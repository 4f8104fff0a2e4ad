using System.Runtime.InteropServices;
using RalneRo.Controller.Client;
using RalneRo.Host.Session.Controle;
using RalneRo.Host.Session.Linux;
using RalneRo.Media;
using RalneRo.Protocol;
using RalneRo.Protocol.E2E;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Micro;

/// <summary>
/// Restitue sur l'hôte la voix du contrôleur — le flux <see cref="FluxE2E.Micro"/>.
///
/// Le contrôleur envoie sa voix encodée en OPUS. L'hôte la décode et la joue
/// sur la sortie audio choisie, sur le câble virtuel quand il y en a un et
/// qu'aucune sortie n'est imposée. Le logiciel de visio du poste peut alors
/// reprendre ce câble comme micro.
///
/// <para>
/// <b>Désactivable</b>, parce que c'est aussi un risque : si le logiciel de
/// visio capture aussi tout l'audio du poste, les paroles du contrôleur
/// repartent vers lui en écho, avec un retard.
/// </para>
///
/// <para>
/// L'interrupteur est un réglage par machine ; l'interdire ferme les flux en
/// cours. L'interrupteur est relu à chaque paquet reçu.
/// </para>
///
/// <para>
/// Le lecteur et le décodeur sont fournis par des fabriques, ce qui permet de
/// tester la classe sans sortie audio réelle.
/// </para>
/// </summary>
public sealed class MicroHote : IDisposable
{
    /// <summary>
    /// Au-delà de ce silence, un flux est jugé parti : son lecteur et son
    /// décodeur sont fermés.
    /// </summary>
    public static readonly TimeSpan DelaiSilence = TimeSpan.FromSeconds(2);

    private readonly ILogger _logger;
    private readonly Func<string?, ILecteurAudio?> _fabriqueLecteur;
    private readonly Func<DecodeurOpus> _fabriqueDecodeur;
    private readonly Func<DateTime> _horloge;
    private readonly Timer? _minuterie;

    private readonly object _verrou = new();
    private readonly Dictionary<string, Entree> _entrees = new();
    private readonly HashSet<string> _refusJournalises = new();
    private bool _autorise;
    private string? _sortie;
    private bool _dispose;

    /// <param name="fabriqueLecteur">
    /// Crée le lecteur pour une sortie donnée ; par défaut, celui de la
    /// plate-forme.
    /// </param>
    /// <param name="fabriqueDecodeur">Crée le décodeur OPUS d'un flux.</param>
    /// <param name="sondeDecodeur">
    /// Renvoie le motif d'indisponibilité du décodeur, ou <c>null</c> si tout
    /// est en place. Relevé ici pour l'afficher une fois, pas à chaque trame.
    /// </param>
    /// <param name="horloge">
    /// L'horloge ; quand elle est fournie, aucune minuterie n'est lancée.
    /// </param>
    public MicroHote(
        ILogger logger,
        bool autorise,
        string? sortie,
        Func<string?, ILecteurAudio>? fabriqueLecteur = null,
        Func<DecodeurOpus>? fabriqueDecodeur = null,
        Func<string?>? sondeDecodeur = null,
        Func<DateTime>? horloge = null)
    {
        _logger = logger;
        _autorise = autorise;
        _sortie = string.IsNullOrWhiteSpace(sortie) ? null : sortie;
        _fabriqueLecteur = fabriqueLecteur ?? CreerLecteurParDefaut;
        _fabriqueDecodeur = fabriqueDecodeur ?? (static () => new DecodeurOpus());
        _horloge = horloge ?? (static () => DateTime.UtcNow);
        // The probe runs only once. MotifIndisponible never changes afterwards, so a missing
        // decoder keeps every packet refused for the life of the object.
        MotifIndisponible = (sondeDecodeur ?? SonderDecodeur)();

        if (MotifIndisponible is not null)
            _logger.LogInformation(
                "Micro des contrôleurs impossible sur cette machine : {Motif}.",
                MotifIndisponible);

        // La minuterie des silences. Quand l'horloge est injectée, les essais
        // appellent Balayer eux-mêmes.
        if (horloge is null)
        {
            // This callback runs on a thread-pool thread, which is why Balayer takes the lock
            // itself.
            _minuterie = new Timer(_ => Balayer(),
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Pourquoi le micro ne peut pas fonctionner ici, ou <c>null</c>.
    /// </summary>
    public string? MotifIndisponible { get; }

    /// <summary>
    /// Le choix de l'utilisateur. <c>Disponible</c> tient compte aussi du
    /// motif d'indisponibilité.
    /// </summary>
    public bool Autorise
    {
        get { lock (_verrou) return _autorise; }
    }

    /// <summary>
    /// Vrai si la restitution aboutira : autorisée <b>et</b> possible.
    /// </summary>
    public bool Disponible => Autorise && MotifIndisponible is null;

    /// <summary>
    /// La sortie audio choisie, ou <c>null</c> pour le choix automatique.
    /// La changer ferme les flux en cours.
    /// </summary>
    public string? Sortie
    {
        get { lock (_verrou) return _sortie; }
    }

    /// <summary>Nombre de flux micro en cours de restitution.</summary>
    public int ReceptionsActives
    {
        get { lock (_verrou) return _entrees.Count; }
    }

    /// <summary>Autorise ou interdit la restitution. L'interdire ferme les flux en cours.</summary>
    public void Definir(bool autorise)
    {
        lock (_verrou)
        {
            if (_autorise == autorise) return;

            _autorise = autorise;
            // Forget past refusals so they are reported again under the new state.
            _refusJournalises.Clear();

            if (!autorise)
                FermerToutSansVerrou("micro interdit par les Paramètres");
        }

        // Logging happens outside the lock, once the state is set.
        _logger.LogInformation(
            "Micro des contrôleurs {Etat} par les Paramètres.",
            autorise ? "autorisé" : "interdit");
    }

    /// <summary>Change la sortie audio. Ferme les flux en cours.</summary>
    public void DefinirSortie(string? sortie)
    {
        // Blank and whitespace names become null. "  " and null then compare equal, and neither
        // closes the streams.
        sortie = string.IsNullOrWhiteSpace(sortie) ? null : sortie;

        lock (_verrou)
        {
            // Choosing the current output again keeps the streams open.
            if (_sortie == sortie) return;

            _sortie = sortie;
            FermerToutSansVerrou("changement de sortie audio");
        }

        _logger.LogInformation(
            "Micro des contrôleurs restitué sur : {Sortie}.", Decrire(sortie));
    }

    /// <summary>
    /// Reçoit une trame du flux <see cref="FluxE2E.Micro"/>.
    ///
    /// <paramref name="viewerId"/> identifie le contrôleur émetteur ; les
    /// trames sans identifiant sont ignorées.
    /// </summary>
    /// <param name="trame">La trame micro reçue.</param>
    /// <param name="flux">Le flux où la trame est arrivée — défensif.</param>
    /// <param name="trous">
    /// Paquets manquants. Comptés dans les statistiques du flux pour rendre
    /// ses pertes visibles.
    /// </param>
    public void Recevoir(string? viewerId, MicroMessage trame, FluxE2E flux, int trous)
    {
        ArgumentNullException.ThrowIfNull(trame);

        if (flux != FluxE2E.Micro || viewerId is null)
        {
            _logger.LogDebug(
                "Trame micro hors du flux micro ou d'un canal anonyme : ignorée.");
            return;
        }

        Entree entree;
        string? sortie;
        bool nouvelle = false;

        lock (_verrou)
        {
            // After Dispose every stream is closed. Returning here keeps a late packet from
            // opening a new one.
            if (_dispose) return;

            // Relu à chaque paquet : l'interrupteur prend effet sans rouvrir
            // les flux, et l'on journalise le refus sans inonder le journal.
            if (!_autorise || MotifIndisponible is not null)
            {
                // Add returns false for a controller already reported, so each controller is
                // logged once. The set is cleared when the switch changes or on FermerTout, and
                // the controller is removed on Fermer, so a later refusal is logged again.
                if (_refusJournalises.Add(viewerId))
                {
                    _logger.LogInformation(
                        "Micro reçu du contrôleur {Viewer} mais refusé ({Motif}).",
                        viewerId,
                        MotifIndisponible
                            ?? "« Autoriser le micro du contrôleur » est désactivé");
                }
                return;
            }

            sortie = _sortie;

            if (!_entrees.TryGetValue(viewerId, out entree!))
            {
                // Le décodeur et le lecteur naissent avec le flux, pas avec le
                // contrôleur. Le lecteur est créé par sa fabrique, à la demande
                // de la réception.
                var reception = new ReceptionAudio(
                    () => _fabriqueLecteur(sortie),
                    _fabriqueDecodeur,
                    _logger);

                var id = viewerId;
                reception.Impossible += motif => SurImpossible(id, motif);

                entree = new Entree(reception, _horloge());
                _entrees[viewerId] = entree;
                nouvelle = true;
            }

            entree.Derniere = _horloge();
            entree.Trames++;
            entree.Perdues += trous;
        }

        if (nouvelle)
        {
            _logger.LogInformation(
                "Micro du contrôleur {Viewer} : restitution sur {Sortie}.",
                viewerId, Decrire(sortie));
        }

        // Decoding and playback run after the lock is released, so a slow packet does not hold up
        // other controllers, the sweep or the settings.
        entree.Reception.SurPaquet(trame.EnAudio());
    }

    /// <summary>
    /// Ferme les flux silencieux depuis plus de <see cref="DelaiSilence"/>.
    /// Appelé par la minuterie ; exposé pour les essais.
    /// </summary>
    public void Balayer()
    {
        var maintenant = _horloge();

        lock (_verrou)
        {
            // The snapshot is needed because FermerSansVerrou removes entries, and removing from a
            // dictionary while enumerating it directly throws.
            foreach (var (viewer, entree) in _entrees.ToArray())
            {
                // The check is inclusive, so a packet at t and a sweep at t + 2 s close the
                // stream. With the one-second timer, a silent stream ends between 2 and 3 s after
                // its last packet.
                if (maintenant - entree.Derniere >= DelaiSilence)
                    FermerSansVerrou(viewer, "micro silencieux");
            }
        }
    }

    /// <summary>
    /// Ferme le flux d'un contrôleur. Appelé quand il repart : il sera
    /// déchargé de son décodeur et de son circuit audio.
    /// </summary>
    public void Fermer(string viewerId)
    {
        lock (_verrou)
        {
            FermerSansVerrou(viewerId, "contrôleur parti");
            _refusJournalises.Remove(viewerId);
        }
    }

    /// <summary>Ferme les flux de contrôleurs encore ouverts.</summary>
    public void FermerTout()
    {
        lock (_verrou)
        {
            FermerToutSansVerrou("connexion au relais fermée");
            _refusJournalises.Clear();
        }
    }

    internal ReceptionAudio? Reception(string viewerId)
    {
        lock (_verrou)
            return _entrees.TryGetValue(viewerId, out var e) ? e.Reception : null;
    }

    private void SurImpossible(string viewerId, string motif)
    {
        _logger.LogWarning(
            "Micro du contrôleur {Viewer} : restitution impossible ({Motif}).", viewerId, motif);
    }

    private void FermerToutSansVerrou(string motif)
    {
        // Snapshot of the keys for the same reason: each close removes an entry from _entrees.
        foreach (var viewer in _entrees.Keys.ToArray())
            FermerSansVerrou(viewer, motif);
    }

    private void FermerSansVerrou(string viewerId, string motif)
    {
        // Closing an unknown or already closed controller does nothing, so Fermer, the sweep and
        // FermerTout can overlap without harm.
        if (!_entrees.Remove(viewerId, out var entree)) return;

        entree.Reception.Dispose();

        _logger.LogInformation(
            "Micro du contrôleur {Viewer} : restitution arrêtée ({Motif}) après {Duree:F0} s, {Trames} trames, {Perdues} perdues.",
            viewerId, motif, (entree.Derniere - entree.Debut).TotalSeconds,
            entree.Trames, entree.Perdues);
    }

    /// <summary>
    /// null means automatic. On Windows that is the virtual cable when present. On other systems it
    /// is the default output.
    /// </summary>
    private static string Decrire(string? sortie) => sortie switch
    {
        null when OperatingSystem.IsWindows() =>
            "automatique (câble audio virtuel s'il est installé, sinon la sortie par défaut)",
        null or SortiesAudio.ValeurSortieParDefaut => "la sortie audio par défaut",
        _ => sortie
    };

    private ILecteurAudio? CreerLecteurParDefaut(string? sortie)
    {
        if (OperatingSystem.IsLinux())
        {
            // On Linux the default-output marker is passed to the player as null, the same as the
            // automatic choice.
            if (sortie == SortiesAudio.ValeurSortieParDefaut)
            {
                sortie = null;
            }
            else if (sortie == MicroVirtuelPulse.Valeur)
            {
                // Le micro virtuel est préparé à chaque flux, puis la voix y
                // est jouée directement.
                var panne = MicroVirtuelPulse.Preparer(_logger);
                if (panne is not null)
                {
                    _logger.LogWarning(
                        "Micro virtuel indisponible : {Motif} ; voix jouée sur la sortie par défaut.", panne);
                    sortie = null;
                }
                else
                {
                    sortie = MicroVirtuelPulse.Sortie;
                }
            }

            return new LecteurPulse(_logger, sortie, "Micro du contrôleur");
        }

        // Neither Linux nor Windows: there is no player.
        if (!OperatingSystem.IsWindows())
            return null;

        // Devices are listed again for each new stream, so a cable installed while running is
        // picked up by the next stream.
        var choix = SortiesAudio.Choisir(sortie, SortiesAudio.Lister());
        _logger.LogInformation(
            "Micro des contrôleurs : voix jouée sur {Sortie}.", choix.Libelle);

        return new LecteurWaveOut(_logger, choix.Indice);
    }

    private static string? SonderDecodeur()
    {
        try
        {
            // Un essai réel : charger la bibliothèque ne suffit pas, un opus.dll
            // aux fonctions absentes passe le chargement mais échoue au premier
            // paquet.
            using var _ = new DecodeurOpus();
            return null;
        }
        catch (Exception ex)
        {
            // The exception message becomes the unavailability reason shown to the user.
            return ex.Message;
        }
    }

    public void Dispose()
    {
        // The timer stops first. A sweep already running waits on the lock and then finds nothing
        // left to close.
        _minuterie?.Dispose();

        lock (_verrou)
        {
            _dispose = true;
            FermerToutSansVerrou("arrêt de l'agent");
        }
    }

    private sealed class Entree
    {
        public Entree(ReceptionAudio reception, DateTime debut)
        {
            Reception = reception;
            Debut = debut;
            // Derniere starts at Debut, so a new stream is not seen as silent before its first
            // packet is counted.
            Derniere = debut;
        }

        public ReceptionAudio Reception { get; }
        public DateTime Debut { get; }
        public DateTime Derniere { get; set; }
        public long Trames { get; set; }
        public long Perdues { get; set; }
    }
}

/// <summary>
/// Les sorties audio de l'hôte, où est restituée la voix des contrôleurs.
/// </summary>
public static class SortiesAudio
{
    /// <summary>-1 = <i>WAVE_MAPPER</i>, la sortie par défaut.</summary>
    public const int ParDefaut = -1;

    /// <summary>
    /// Le choix voulu — et stocké — pour la sortie par défaut du système.
    /// Ce n'est pas une chaîne vide, qui vaut pour le choix automatique.
    /// </summary>
    public const string ValeurSortieParDefaut = "*sortie-par-defaut";

    /// <summary>
    /// La page de VB-Audio, pour l'installeur Virtual Cable.
    /// </summary>
    public const string PageVbCable = "https://vb-audio.com/Cable/";

    /// <summary>
    /// Le câble audio virtuel de VB-Audio, s'il est installé. L'interface
    /// s'appelle <c>CABLE Input (VB-Audio Virtual Cable)</c>.
    /// </summary>
    public static string? CableVirtuel(IReadOnlyList<string> sorties)
    {
        // The "CABLE Input" name is preferred. Only without it is a name starting with "CABLE-"
        // and containing " Input" taken.
        return sorties.FirstOrDefault(s => s.StartsWith(
                "CABLE Input", StringComparison.OrdinalIgnoreCase))
            ?? sorties.FirstOrDefault(s => s.StartsWith(
                "CABLE-", StringComparison.OrdinalIgnoreCase)
                && s.Contains(" Input", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// La sortie à utiliser, pour un choix donné, parmi les noms relevés.
    /// Sans choix, le câble virtuel détecté est repris ; le libellé nomme le
    /// choix effectif et sa cause.
    /// </summary>
    /// <returns>
    /// L'indice à passer à <c>waveOutOpen</c>, et un libellé lisible.
    /// </returns>
    public static (int Indice, string Libelle) Choisir(
        string? choix, IReadOnlyList<string> sorties)
    {
        // The default-output marker is tested before the blank test, because it is not blank but
        // has its own meaning.
        if (choix == ValeurSortieParDefaut)
            return (ParDefaut, "la sortie par défaut");

        if (string.IsNullOrWhiteSpace(choix))
        {
            var cable = CableVirtuel(sorties);

            if (cable is null) return (ParDefaut, "la sortie par défaut (aucun câble audio virtuel installé)");

            // The cable name comes from this same list, so Resoudre finds its index.
            return (Resoudre(cable, sorties),
                $"« {cable} » (câble audio virtuel détecté)");
        }

        var indice = Resoudre(choix, sorties);

        // Valid indices start at 0, so ParDefaut (-1) can only mean the name was not found.
        return indice == ParDefaut
            ? (ParDefaut, $"la sortie par défaut (« {choix} » introuvable)")
            : (indice, $"« {choix} »");
    }

    /// <summary>
    /// Les noms des sorties audio de l'hôte, dans l'ordre où <c>waveOut</c> les
    /// numérote. Vide hors Windows.
    /// </summary>
    public static IReadOnlyList<string> Lister()
    {
        if (!OperatingSystem.IsWindows())
            return [];

        var noms = new List<string>();

        try
        {
            var nombre = waveOutGetNumDevs();

            for (uint i = 0; i < nombre; i++)
            {
                // If the capabilities call fails, a placeholder name keeps one entry per device,
                // so list positions still match waveOut indices. A failing third device shows as
                // "Sortie 3".
                var ok = waveOutGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<WaveOutCaps>()) == 0;
                noms.Add(ok ? caps.Nom : $"Sortie {i + 1}");
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }

        return noms;
    }

    /// <summary>
    /// L'indice de la sortie au nom voulu, ou <see cref="ParDefaut"/> si le
    /// nom est vide ou qu'aucune sortie ne porte ce nom.
    ///
    /// La correspondance est tolérante à la casse : un nom recopié des
    /// Paramètres d'une autre machine ne doit pas échouer sur ce détail.
    /// </summary>
    public static int Resoudre(string? nom)
        => Resoudre(nom, Lister());

    internal static int Resoudre(string? nom, IReadOnlyList<string> sorties)
    {
        // The exact name wins over a case-only match, so two devices differing only in case each
        // resolve to themselves.
        if (string.IsNullOrWhiteSpace(nom)) return ParDefaut;

        // D'abord le nom exact, puis sans tenir compte de la casse.
        for (var i = 0; i < sorties.Count; i++)
            if (sorties[i] == nom) return i;

        for (var i = 0; i < sorties.Count; i++)
            if (string.Equals(sorties[i], nom, StringComparison.OrdinalIgnoreCase))
                return i;

        return ParDefaut;
    }

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCapsW(nuint uDeviceID, out WaveOutCaps caps, uint cbwoc);

    /// <summary>
    /// This layout must match the Unicode WAVEOUTCAPSW field for field. A shift garbles Nom and
    /// every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveOutCaps
    {
        public ushort Fabricant;
        public ushort Produit;
        public uint VersionPilote;
        /// <summary>
        /// Fixed 32-character buffer. Longer device names arrive truncated, so a configured name
        /// must match the truncated form.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Nom;
        public uint Formats;
        public ushort Canaux;
        public ushort Reserve;
        public uint Support;
    }
}
