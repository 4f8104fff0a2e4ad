using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Fichiers;

/// <summary>
/// Le poste vu par le compte de l'utilisateur connecté plutôt que par le service, pour deux raisons qui
/// sont toutes les deux des droits, pas du confort :
///
/// <para><b>Ses fichiers.</b> Lus comme <i>SYSTEM</i>, les dossiers utilisateur (Bureau,
/// Téléchargements…) ne sont pas ceux que l'opérateur attend.</para>
///
/// <para><b>L'interdiction.</b> Chaque accès se fait <i>sous l'identité de l'utilisateur</i> : un refus
/// est le droit de celui-ci sur le poste, exactement comme ce qu'il verrait s'il s'y attablait.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SystemeFichiersUtilisateur : SystemeFichiersLocal {
    /// <summary>
    /// Vrai quand l'hôte tourne sous <i>SYSTEM</i> : les accès doivent alors être faits sous l'identité
    /// de l'utilisateur de la session.
    /// </summary>
    public static bool Necessaire { get; } = EstSysteme();

    private static readonly Guid Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid Documents = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid Pictures = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid Videos = new("18989B1D-99B5-455B-841C-AB7C74E4DDFC");
    private static readonly Guid Music = new("4BD8D571-6D19-48D3-BE97-422220080E43");
    private static readonly Guid Profile = new("5E6C858F-0E22-4760-9AFE-EA3317B67173");

    private static bool EstSysteme() {
        try {
            using var identite = WindowsIdentity.GetCurrent();
            return identite.IsSystem;
        } catch (Exception) { return false; }
    }

    /// <summary>Implémentation choisie une fois pour toutes : locale quand l'hôte tourne déjà dans la session utilisateur.</summary>
    public static ISystemeFichiers Fabriquer()
        => Necessaire ? new SystemeFichiersUtilisateur() : Instance;

    /// <remarks>
    /// Le jeton est tenu brièvement : toute ouverture, session déconnectée ou mot de passe changé doivent
    /// être pris en compte sans attendre un redémarrage du service.
    /// </remarks>
    private static readonly TimeSpan DureeJeton = TimeSpan.FromSeconds(30);
    private readonly object _verrou = new();
    private SafeAccessTokenHandle? _jeton;
    private long _jetonObtenu;

    private SafeAccessTokenHandle Jeton() {
        lock (_verrou) {
            if (_jeton is { IsInvalid: false } && unchecked(Environment.TickCount64 - _jetonObtenu) < DureeJeton.TotalMilliseconds)
                return _jeton;
            _jeton?.Dispose();
            _jeton = null;
            if (!ProcessIdToSessionId((uint)Environment.ProcessId, out uint session) || !WTSQueryUserToken(session, out nint copie))
                throw new UnauthorizedAccessException(
                    "Aucun utilisateur n'a ouvert de session sur la machine distante : ses fichiers sont inaccessibles.");
            _jeton = new SafeAccessTokenHandle(copie); // propriétaire : fermé au renouvellement
            _jetonObtenu = Environment.TickCount64;
            return _jeton;
        }
    }

    private T Sous<T>(Func<T> action) => WindowsIdentity.RunImpersonated(Jeton(), action);
    private void Sous(Action action) => WindowsIdentity.RunImpersonated(Jeton(), action);

    /// <summary>
    /// Les racines du poste, résolues sous l'identité de l'utilisateur connecté.
    /// </summary>
    public override IReadOnlyList<EntreeFichier> Racines() => Sous(base.Racines);

    protected override IEnumerable<(string Nom, string? Chemin)> DossiersUtilisateur() {
        var jeton = Jeton();
        return [
            ("Bureau", DossierConnu(Desktop, jeton)),
            ("Documents", DossierConnu(Documents, jeton)),
            ("Téléchargements", DossierConnu(Downloads, jeton)),
            ("Images", DossierConnu(Pictures, jeton)),
            ("Vidéos", DossierConnu(Videos, jeton)),
            ("Musique", DossierConnu(Music, jeton)),
            ("Dossier personnel", DossierConnu(Profile, jeton)),
        ];
    }

    /// <summary>Dossier connu résolu pour le jeton de l'utilisateur ; <c>null</c> en cas d'échec.</summary>
    private static string? DossierConnu(Guid dossier, SafeAccessTokenHandle jeton) {
        if (SHGetKnownFolderPath(dossier, 0, jeton.DangerousGetHandle(), out nint pointeur) != 0) return null;
        try { return Marshal.PtrToStringUni(pointeur); } finally { Marshal.FreeCoTaskMem(pointeur); }
    }

    public override ListeDossier Lister(string dossier, int max) => Sous(() => base.Lister(dossier, max));

    public override EntreeFichier Info(string chemin) => Sous(() => base.Info(chemin));

    public override Stream OuvrirLecture(string chemin) => Sous(() => base.OuvrirLecture(chemin));

    public override Stream CreerEcriture(string chemin) => Sous(() => base.CreerEcriture(chemin));

    public override void CreerDossier(string chemin) => Sous(() => base.CreerDossier(chemin));

    public override void Supprimer(string chemin) => Sous(() => base.Supprimer(chemin));

    public override void Deplacer(string source, string cible, bool ecraser) => Sous(() => base.Deplacer(source, cible, ecraser));

    public override void DefinirModification(string chemin, DateTime utc) => Sous(() => base.DefinirModification(chemin, utc));

    public override long? EspaceLibre(string dossier) => Sous(() => base.EspaceLibre(dossier));

    // --------------------------------------------------------------- Win32 (kernel32 / wtsapi32 / shell32)

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out nint jeton);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid dossier, uint drapeaux, nint jeton, out nint chemin);
}
