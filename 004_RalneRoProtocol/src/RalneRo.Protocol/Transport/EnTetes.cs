/*
 * Byte values for peer datagram kinds, server datagram kinds, close reasons and registration
 * states. Peer kinds run 32 to 42 and server kinds 1 to 5, so a first byte falls in only one of
 * the two ranges.
 */
using System.Buffers.Binary;

namespace RalneRo.Protocol.Transport;

public enum TypeDatagramme : byte
{
    Video = 32,
    NonFiable = 33,
    Fiable = 34,
    Accuse = 35,
    Battement = 36,
    ReponseBattement = 37,
    Fermeture = 38,
    PariteVideo = 39,
    VideoClaire = 40,
    FiableEntrees = 41,
    AccuseEntrees = 42
}

public enum TypeDatagrammeServeur : byte
{
    DemandeEcho = 1,
    ReponseEcho = 2,
    Inscription = 3,
    AccuseInscription = 4,
    Donnees = 5
}

public enum RaisonFermeture : byte
{
    Normale = 0,
    Erreur = 1
}

public enum EtatInscription : byte
{
    EnAttente = 0,
    Apparie = 1,
    Refuse = 2
}
