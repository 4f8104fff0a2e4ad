using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Telemetrie;

/// <summary>
/// Collecte des métriques du poste.
/// Non interactif, <b>aucune capture d'écran</b> : modèle, version, disques, réseau, charge
/// et mémoire, dernières lignes de journal. Les mesures passent par <see cref="SondesMachine"/>.
/// </summary>
internal sealed class CollecteTelemetrie
{
    private readonly string _dossierEtat;
    private readonly Func<EtatPourTelemetrie> _etatMoteur;
    private readonly SondesMachine _sondes;
    private readonly Lazy<SondesMachine.Materiel> _materiel;

    public CollecteTelemetrie(string dossierEtat, Func<EtatPourTelemetrie> etatMoteur)
    {
        _dossierEtat = dossierEtat;
        _etatMoteur = etatMoteur;
        _sondes = new SondesMachine();
        _materiel = new Lazy<SondesMachine.Materiel>(SondesMachine.LireMateriel);
    }

    /// <summary>
    /// Amorce les compteurs relatifs : première lecture du processeur (la trame suivante a une
    /// fenêtre exploitable). Les identités matérielles sont lues au premier appel de
    /// <see cref="Collecter"/>.
    /// </summary>
    public void Amorcer() => _sondes.Processeur();

    /// <summary>Construit une trame d'état ; ne lève pas (chaque mesure est isolée — jamais
    /// d'exception dans le chemin de lancement).</summary>
    public RalneRo.Protocol.Telemetrie.InstantaneTelemetrie Collecter(string nomMachine, bool joindreJournal)
    {
        var materiel = _materiel.Value;
        var (total, libre) = SondesMachine.Memoire();

        EtatPourTelemetrie etat;
        try { etat = _etatMoteur(); }
        catch { etat = default; }

        return new RalneRo.Protocol.Telemetrie.InstantaneTelemetrie
        {
            HorodatageUtc = DateTime.UtcNow,
            Version = VersionApplication.Courte,
            NomMachine = string.IsNullOrWhiteSpace(nomMachine) ? Environment.MachineName : nomMachine,
            Systeme = materiel.Systeme,
            VersionSysteme = materiel.VersionSysteme,
            Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Fabricant = materiel.Fabricant,
            Modele = materiel.Modele,
            Processeur = materiel.Processeur,
            CoeursLogiques = Environment.ProcessorCount,
            CpuPct = _sondes.Processeur(),
            MemoireTotaleOctets = total,
            MemoireDisponibleOctets = libre,
            UptimeSecondes = Environment.TickCount64 / 1000,
            SessionOuverte = SessionOuverte(),
            Controleurs = etat.Controleurs,
            RelaisConnecte = etat.RelaisConnecte,
            Disques = SondesMachine.Disques(),
            Reseaux = SondesMachine.Reseaux(),
            Journal = joindreJournal ? LireFinJournal(Path.Combine(_dossierEtat, RoleAgent.NomJournal(RoleAgent.SessionSecondaire)), 32 * 1024) : null,
        };
    }

    /// <summary>Présence d'utilisateur : session interactive avec un utilisateur. Inconnu
    /// (<c>null</c>) plutôt que faux, sur anomalie ou plateforme non couverte.</summary>
    private static bool? SessionOuverte()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return SessionOuverteWindows();
            return OperatingSystem.IsLinux() ? true : null;
        }
        catch
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool SessionOuverteWindows() =>
        RalneRo.Host.Session.Bureau.SessionsWindows.Rejoignables()
            .Any(s => !string.IsNullOrEmpty(s.Utilisateur));

    /// <summary>Fin du journal de l'agent, UTF-8, plafonnée à <paramref name="maxOctets"/> ;
    /// <c>null</c> si vide ou illisible (le journal est un plus, jamais un échec).</summary>
    internal static string? LireFinJournal(string chemin, int maxOctets)
    {
        try
        {
            var info = new FileInfo(chemin);
            if (!info.Exists || info.Length == 0)
                return null;
            using var f = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            long depart = Math.Max(0, f.Length - maxOctets);
            f.Seek(depart, SeekOrigin.Begin);
            var octets = new byte[f.Length - depart];
            int lus = f.ReadAtLeast(octets, octets.Length, throwOnEndOfStream: false);
            string texte = System.Text.Encoding.UTF8.GetString(octets, 0, lus);
            if (depart > 0)
            {
                int coupe = texte.IndexOf('\n');
                if (coupe >= 0) texte = texte[(coupe + 1)..];
            }
            return string.IsNullOrWhiteSpace(texte) ? null : texte;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
