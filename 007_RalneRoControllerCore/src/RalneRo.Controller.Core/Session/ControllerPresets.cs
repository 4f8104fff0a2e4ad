using RalneRo.Protocol;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Session;

/// <summary>Préréglage vidéo : mode, qualité, images par seconde et échelle.</summary>
public readonly record struct PresetVideo(string Cle, string Libelle, byte Mode, byte Qualite, byte Fps, byte Echelle)
{
    public byte[] VersOctetsReglage() => [Mode, Qualite, Fps, Echelle];

    /// <summary>Ajoute le débit (2 octets, poids faible d'abord) quand il est réglable et valide.</summary>
    public byte[] VersOctetsReglage(ushort debit, bool debitReglable) =>
        debitReglable && debit is > 0 && VideoSettingsMessage.EstDebitValide(debit)
            ? [Mode, Qualite, Fps, Echelle, (byte)debit, (byte)(debit >> 8)]
            : VersOctetsReglage();

    public bool EstUltra => Mode == 35;
}

/// <summary>Codec vidéo proposé à l'opérateur.</summary>
public readonly record struct ChoixCodecVideo(string Cle, string Libelle)
{
    public override string ToString() => Libelle;
}

/// <summary>
/// Codecs hôtes proposés à l'opérateur, par ordre de préférence par défaut.
/// </summary>
public static class ChoixCodecs
{
    /// <summary>Laisse l'hôte choisir selon ses capacités et la négociation courante.</summary>
    public const string Auto = "auto";

    public static readonly ChoixCodecVideo[] Tous =
    [
        new(Auto, "Codec auto"),
        new("av1", "AV1"),
        new("h265", "H.265"),
        new("h264", "H.264"),
        new("jpeg", "JPEG (secours)"),
    ];

    /// <summary>Clé de codec connue, ou "auto" si la clé est inconnue.</summary>
    public static string Normaliser(string? cle) =>
        Array.Exists(Tous, c => c.Cle == cle) ? cle! : Auto;

    /// <summary>
    /// Ordre de repli des décodeurs : le choix explicite passe en tête seulement s'il est
    /// disponible localement ; JPEG ferme toujours la liste.
    /// </summary>
    public static IReadOnlyList<string> Decodeurs(string? choix, IEnumerable<string> locaux)
    {
        ArgumentNullException.ThrowIfNull(locaux);

        // Local names that CodecsVideo does not know are dropped. Matching is ordinal, so case
        // counts.
        var decodables = new HashSet<string>(locaux.Where(CodecsVideo.EstConnu), StringComparer.Ordinal);
        var cle = Normaliser(choix);
        // An explicit JPEG choice allows no fallback to another codec.
        if (cle == "jpeg")
            return ["jpeg"];

        // The explicit choice goes first only if it can be decoded locally. Otherwise the default
        // preference order applies unchanged.
        var ordre = cle != Auto && decodables.Contains(cle)
            ? new[] { cle }.Concat(CodecsVideo.ParPreference.Where(c => c != cle)).ToArray()
            : CodecsVideo.ParPreference;
        // jpeg is filtered out here and appended once below, so it is always last and never
        // duplicated. For example, a local "h264" chosen gives h264, then the other local codecs
        // in preference order, then jpeg.
        var repli = ordre.Where(c => c != "jpeg" && decodables.Contains(c)).ToList();
        repli.Add("jpeg");
        return repli;
    }

    /// <summary>Libellé lisible d'un codec courant, pour l'affichage.</summary>
    public static string Libelle(string? codec) => codec switch
    {
        "av1" => "AV1",
        "h265" => "H.265",
        "h264" => "H.264",
        "jpeg" => "JPEG",
        null => "—",
        _ => codec.ToUpperInvariant()
    };
}

/// <summary>Plafond de débit proposé, en dixièmes de Mbit/s (0 = auto).</summary>
public readonly record struct ChoixDebitVideo(ushort Valeur, string Libelle)
{
    public override string ToString() => Libelle;
}

/// <summary>
/// Préréglages vidéo et débits, bornés par les droits de licence.
/// </summary>
public static class ControllerPresets
{
    /// <summary>
    /// Ramène une valeur brute à un débit valide, ou 0 (= auto) si elle est nulle,
    /// négative, trop grande ou non valide.
    /// </summary>
    public static ushort NormaliserDebit(int debit) =>
        debit > 0 && debit <= ushort.MaxValue && VideoSettingsMessage.EstDebitValide((ushort)debit)
            ? (ushort)debit
            : (ushort)0;

    /// <summary>
    /// 0 means auto. The other values are in tenths, so 20 is 2 Mbit/s.
    /// </summary>
    public static readonly ChoixDebitVideo[] Debits =
    [
        new(0, "Débit auto"),
        new(20, "2 Mbit/s"),
        new(50, "5 Mbit/s"),
        new(100, "10 Mbit/s"),
        new(150, "15 Mbit/s"),
        new(200, "20 Mbit/s"),
        new(300, "30 Mbit/s"),
        new(500, "50 Mbit/s"),
        new(800, "80 Mbit/s"),
        new(1000, "100 Mbit/s"),
    ];

    public static readonly PresetVideo[] Tous =
    [
        new("fluide", "Fluide (débit variable)", 32, 255, 255, 255),
        new("ultra", "Ultra 60 (60 i/s constants)", 35, 90, 60, 255),
        new("ultra120", "Ultra 120 (120 i/s constants)", 35, 90, 120, 255),
        new("gris", "Gris (très faible débit)", 34, 40, 10, 255)
    ];

    /// <summary>
    /// Tous[0] is the default, so the order of Tous matters.
    /// </summary>
    public static PresetVideo Defaut => Tous[0];
    /// <summary>
    /// Préréglage fluide plafonné à 60 i/s.
    /// </summary>
    public static PresetVideo Mobile { get; } =
        new("mobile", "Mobile (60 i/s max)", 32, 255, 60, 255);

    /// <summary>
    /// FirstOrDefault returns a default struct with a null Cle when no key matches. The pattern
    /// turns that case, including a null key, into Defaut.
    /// </summary>
    public static PresetVideo ParCle(string? cle) => Tous.FirstOrDefault(p => p.Cle == cle) is { Cle: not null } p
        ? p : Defaut;

    /// <summary>Préréglages proposés ; les modes Ultra seulement s'ils sont autorisés.</summary>
    public static IEnumerable<PresetVideo> Disponibles(bool ultraAutorise) =>
        Tous.Where(p => ultraAutorise || !p.EstUltra);

    public static bool Permis(PresetVideo preset, DroitsLicence droits) =>
        droits.PermetMode((ModeVideo)preset.Mode);

    public static PresetVideo Limiter(PresetVideo preset, DroitsLicence droits) =>
        Permis(preset, droits) ? preset : Defaut;

    /// <summary>Valeur inchangée si la licence la permet ; sinon la plus haute valeur du
    /// menu encore permise, et à défaut le plafond de la licence ramené à un débit valide.
    /// </summary>
    public static ushort LimiterDebit(ushort debit, DroitsLicence droits)
    {
        if (droits.PermetDebit(debit))
            return debit;
        // DefaultIfEmpty supplies 0 so Max does not throw when no menu value is permitted.
        var plusHautPermis = Debits.Where(d => d.Valeur > 0 && droits.PermetDebit(d.Valeur)).Select(d => d.Valeur).DefaultIfEmpty((ushort)0).Max();
        // Aucune valeur du menu permise : on retombe sur le plafond de la licence.
        return plusHautPermis > 0 ? plusHautPermis : NormaliserDebit(droits.DebitMax);
    }
}
