namespace RalneRo.Protocol;

/// <summary>Type du premier octet des messages binaires.</summary>
public enum MessageType : byte
{
    // Serveur → client : écran
    Frame = 1,
    /// <summary>
    /// The value is the first byte of a binary message, so renumbering a member changes what is
    /// sent for it.
    /// </summary>
    Monitors = 2,
    Desktop = 3,
    Audio = 4,

    // Presse-papiers, texte seulement.
    PressePapiersTexte = 5,

    // Transfert de fichiers.
    PressePapiersFichiers = 6,
    MorceauFichier = 7,
    EtatTransfert = 8,

    // Tunnels TCP/UDP.
    TunnelEcoute = 9,
    TunnelOuverture = 10,
    TunnelDonnees = 11,
    TunnelEtat = 12,

    // Manette.
    VibrationManette = 13,
    SessionsBureau = 14,
    Curseur = 15,

    // Client → serveur : entrées
    MouseMove = 16,
    MouseButton = 17,
    MouseWheel = 18,
    Key = 19,
    VideoSettings = 20,
    SelectDisplay = 21,
    Sas = 22,
    ReleaseAll = 23,
    AudioEnable = 24,
    Manette = 25,
    Micro = 26,
    // Saisie de texte Unicode.
    TexteSaisi = 27,
    // Supervision de liaison.
    Ping = 28,
    Pong = 29,
    BasculeRoute = 30,
    RapportReception = 31,
    // Saisie souris relative : déplacement brut, indépendant de la résolution.
    SourisRelative = 32,

    // Navigation dans les fichiers distants.
    FichiersRequete = 33,
    FichiersReponse = 34,
    FichiersAnnonce = 35,
    FichiersMorceau = 36,
    FichiersEtat = 37,

    /// <summary>Relais de session.</summary>
    RelaisSession = 38,

    // Salon de jeux.
    SalonRequete = 43,
    /// <summary>
    /// Values 39 to 42 are unassigned. The salon messages start at 43.
    /// </summary>
    SalonCatalogue = 44,
    SalonJaquette = 45,
    SalonEtat = 46,

    // Serveur → client : forme du curseur distant.
    FormeCurseur = 47,

    // Presse-papiers image.
    PressePapiersImage = 48,
}

/// <summary>Motifs de fermeture d'un tunnel (TunnelEtat).</summary>
public enum MotifTunnel : long
{
    /// <summary>
    /// Backed by long, unlike the byte and ushort enums around it. 0 is a normal close.
    /// </summary>
    Normal = 0,
    Interdit = 1,
    Injoignable = 2,
    Inconnu = 3,
    Limite = 4,
    Protocole = 5,
    EcouteImpossible = 6,
    Inactivite = 7,
    ErreurLocale = 8
}

public enum EtatTransfert : byte
{
    Recu = 1,
    Termine = 2,
    Annule = 3,
    Disponible = 4,
    Demande = 5
}

public enum EtatTransfertFichiers : byte
{
    Accepte = 1,
    Recu = 2,
    Termine = 3,
    Annule = 4,
    /// <summary>Élément (fichier ou dossier) ignoré.</summary>
    ElementIgnore = 5
}

/// <summary>
/// Progression d'une opération de salon entre l'hôte et le client.
/// </summary>
public enum EtatJeuSalon : byte
{
    Pret = 1,
    Lancement = 2,
    EnCours = 3,
    Fermeture = 4,
    Termine = 5,
    Refuse = 6,
    Echec = 7
}

/// <summary>
/// Opération du salon.
/// </summary>
public enum OperationSalon : byte
{
    Catalogue = 1,
    Jaquette = 2,
    Lancer = 3,
    Quitter = 4,
    Etat = 5
}

/// <summary>
/// Opération du canal « Fichiers ».
/// </summary>
public enum OperationFichiers : byte
{
    Lister = 1,
    CreerDossier = 2,
    Supprimer = 3,
    Renommer = 4,
    Telecharger = 5
}

public enum FormeCurseur : byte
{
    /// <summary>
    /// Shapes run from 0 to 13, with Autre set apart at 255.
    /// </summary>
    Fleche = 0,
    Texte = 1,
    Attente = 2,
    Croix = 3,
    FlecheHaut = 4,
    RedimNordOuestSudEst = 5,
    RedimNordEstSudOuest = 6,
    RedimOuestEst = 7,
    RedimNordSud = 8,
    Deplacer = 9,
    Interdit = 10,
    Main = 11,
    Demarrage = 12,
    Aide = 13,
    /// <summary>Forme personnalisée de l'application.</summary>
    Autre = 255
}

public enum CodageMorceau : byte
{
    Brut = 0,
    Deflate = 1
}

public enum ConflitFichier : byte
{
    Remplacer = 0,
    Ignorer = 1,
    GarderLesDeux = 2
}

public enum GenreEntreeFichier : byte
{
    Fichier = 0,
    Dossier = 1,
    Lecteur = 2,
    Raccourci = 3
}

/// <summary>
/// Members are powers of two so they combine. Aucun is the empty set.
/// </summary>
[Flags]
public enum DrapeauxEntreeFichier : byte
{
    Aucun = 0,
    Cache = 1,
    Systeme = 2,
    LectureSeule = 4,
    Lien = 8
}

[Flags]
public enum DrapeauxJeu : byte
{
    Aucun = 0,
    EnCours = 1,
    LanceurTiers = 2
}

/// <summary>Boutons d'une manette.</summary>
[Flags]
public enum BoutonManette : ushort
{
    Aucun = 0,
    Haut = 1,
    Bas = 2,
    Gauche = 4,
    Droite = 8,
    Start = 16,
    Back = 32,
    StickGauche = 64,
    StickDroit = 128,
    EpauleGauche = 256,
    EpauleDroite = 512,
    Guide = 1024,
    /// <summary>
    /// Bit 2048 has no member. Y uses the top bit of the ushort.
    /// </summary>
    A = 4096,
    B = 8192,
    X = 16384,
    Y = 32768
}

public enum GenreSession : byte
{
    Console = 0,
    BureauADistance = 1
}

/// <summary>Codecs audio autorisés.</summary>
public enum AudioCodec : byte
{
    /// <summary>
    /// This is the only codec. 0 is not a defined value.
    /// </summary>
    Opus48kStereo20ms = 1
}

public enum MouseButtonButton : byte
{
    Left = 0,
    Middle = 1,
    Right = 2,
    Precedent = 3,
    Suivant = 4
}

/// <summary>Mode d'encodage vidéo.</summary>
public enum ModeVideo : byte
{
    /// <summary>
    /// The values are 32, 34 and 35. 33 is not a mode.
    /// </summary>
    Fluide = 32,
    Gris = 34,
    Ultra = 35
}

/// <summary>Format de frame sur le fil.</summary>
public enum FrameFormat : byte
{
    /// <summary>JPEG baseline, une frame = un JPEG complet.</summary>
    Jpeg = 0,
    /// <summary>
    /// Declared before H264, but only the byte value identifies the format: H264 is 32 and H264P is
    /// 33.
    /// </summary>
    H264P = 33,
    /// <summary>
    /// Codec H.264 / AVC nu — une frame = une AU complète (Annex B).
    /// </summary>
    H264 = 32,
    H265 = 48,
    H265P = 49,
    Av1 = 64,
    Av1P = 65
}

/// <summary>Bornes du protocole.</summary>
public static class ProtocolLimits
{
    /// <summary>Un message d'entrée tient toujours en 64 octets.</summary>
    public const int MaxInputMessageBytes = 64;

    /// <summary>Payload opus maximal.</summary>
    public const int MaxAudioPayloadBytes = 4000;

    /// <summary>Taille maximale du presse-papiers texte, UTF-8.</summary>
    public const int MaxPressePapiersTexteBytes = 4 * 1024 * 1024;

    /// <summary>Taille maximale du presse-papiers image.</summary>
    public const int MaxPressePapiersImageBytes = 8 * 1024 * 1024;

    /// <summary>Taille d'un morceau de fichier : 256 KiB.</summary>
    public const int MaxMorceauFichierBytes = 262144;

    public const int MaxFichiersParTransfert = 10000;
    public const int MaxCheminFichierBytes = 1024;
    public const int MaxCheminAbsoluBytes = 4096;
    public const int MaxNomFichierBytes = 1024;
    public const int MaxEntreesParPage = 2000;
    public const int MaxTexteFichiersBytes = 1024;
    /// <summary>
    /// 65507 is the largest UDP payload over IPv4: 65535 minus 20 bytes of IP header and 8 of UDP
    /// header.
    /// </summary>
    public const int MaxTunnelDonneesBytes = 65507;
    /// <summary>
    /// 253 is the longest host name in DNS text form.
    /// </summary>
    public const int MaxTunnelHoteBytes = 253;
    /// <summary>
    /// 1048576 bytes is 1 MiB.
    /// </summary>
    public const int FenetreTunnelOctets = 1048576;
    public const int MaxFluxTunnelParCanal = 256;
    public const int MaxEcoutesTunnelParCanal = 32;
    public const int MaxManettes = 4;
    public const int MaxJeuxSalon = 1000;
    public const int MaxJeuxParPageSalon = 250;
    public const int MaxIdJeuSalonBytes = 64;
    public const int MaxTitreJeuSalonBytes = 128;
    public const int MaxMotifSalonBytes = 256;
    /// <summary>
    /// With MaxMorceauxJaquette, a cover is capped at 16 × 64 KiB = 1 MiB.
    /// </summary>
    public const int MaxMorceauJaquetteBytes = 64 * 1024;
    public const int MaxMorceauxJaquette = 16;
    /// <summary>
    /// 2048 × 1536 × 4 = 12,582,912. MaxBinaryMessageBytes adds 10 bytes to this, so changing it
    /// moves that limit too.
    /// </summary>
    public const int MaxFrameBytes = 12582912; // 2048×1536×4
    public const int MaxMonitors = 32;
    public const int MaxDimension = 16000;

    /// <summary>Valeur « automatique ».</summary>
    public const byte Auto = 255;

    /// <summary>Unité du débit vidéo, en bits/s (100 kbit/s).</summary>
    public const int DebitVideoUniteBits = 100_000;

    /// <summary>Plancher de débit vidéo, 0,5 Mbit/s.</summary>
    public const ushort DebitVideoMin = 500 / (DebitVideoUniteBits / 1000);

    /// <summary>Plafond de débit vidéo, 100 Mbit/s.</summary>
    public const ushort DebitVideoMax = 100_000 / (DebitVideoUniteBits / 1000);

    /// <summary>Taille maximale d'un message binaire entrant (frame + marge).</summary>
    public const int MaxBinaryMessageBytes = MaxFrameBytes + 10;
}
