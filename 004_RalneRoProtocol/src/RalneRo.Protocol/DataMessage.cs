using System.Diagnostics.CodeAnalysis;

namespace RalneRo.Protocol;

/// <summary>
/// Message binaire du canal de données : un octet de <see cref="MessageType"/> puis le
/// corps en little-endian. Chaque type se relit par son propre <c>TryReadCore</c>, qui
/// reçoit le message entier (octet de type compris) et en vérifie la longueur exacte.
/// </summary>
public abstract record DataMessage
{
    /// <summary>Taille d'un <c>Int32</c> sur le fil.</summary>
    protected const int Int32Length = 4;

    /// <summary>Taille d'un <c>UInt32</c> sur le fil.</summary>
    protected const int UInt32Length = 4;

    /// <summary>Taille d'un <c>UInt16</c> sur le fil.</summary>
    protected const int UInt16Length = 2;

    /// <summary>Taille d'un <c>Int64</c> sur le fil.</summary>
    protected const int Int64Length = 8;

    /// <summary>Type du message, écrit dans le premier octet.</summary>
    public abstract MessageType Type { get; }

    /// <summary>Longueur du message sur le fil, octet de type compris.</summary>
    public abstract int ByteLength { get; }

    /// <summary>Écrit le message entier (octet de type compris) dans <paramref name="destination"/>.</summary>
    protected internal abstract void Write(Span<byte> destination);

    /// <summary>Le message sérialisé, prêt pour l'enveloppe chiffrée.</summary>
    public byte[] ToByteArray()
    {
        var octets = new byte[ByteLength];
        Write(octets);
        return octets;
    }

    /// <summary>
    /// Relit un message binaire. Faux pour un message vide, trop long
    /// (<see cref="ProtocolLimits.MaxBinaryMessageBytes"/>), d'un type inconnu ou mal formé.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.IsEmpty || source.Length > ProtocolLimits.MaxBinaryMessageBytes) return false;
        return (MessageType)source[0] switch
        {
            MessageType.Frame => FrameMessage.TryReadCore(source, out message),
            MessageType.Monitors => MonitorsMessage.TryReadCore(source, out message),
            MessageType.Desktop => DesktopMessage.TryReadCore(source, out message),
            MessageType.Audio => AudioMessage.TryReadCore(source, out message),
            MessageType.PressePapiersTexte => PressePapiersTexteMessage.TryReadCore(source, out message),
            MessageType.PressePapiersFichiers => PressePapiersFichiersMessage.TryReadCore(source, out message),
            MessageType.MorceauFichier => MorceauFichierMessage.TryReadCore(source, out message),
            MessageType.EtatTransfert => EtatTransfertMessage.TryReadCore(source, out message),
            MessageType.TunnelEcoute => TunnelEcouteMessage.TryReadCore(source, out message),
            MessageType.TunnelOuverture => TunnelOuvertureMessage.TryReadCore(source, out message),
            MessageType.TunnelDonnees => TunnelDonneesMessage.TryReadCore(source, out message),
            MessageType.TunnelEtat => TunnelEtatMessage.TryReadCore(source, out message),
            MessageType.VibrationManette => VibrationManetteMessage.TryReadCore(source, out message),
            MessageType.SessionsBureau => SessionsBureauMessage.TryReadCore(source, out message),
            MessageType.Curseur => CurseurMessage.TryReadCore(source, out message),
            MessageType.MouseMove => MouseMoveMessage.TryReadCore(source, out message),
            MessageType.MouseButton => MouseButtonMessage.TryReadCore(source, out message),
            MessageType.MouseWheel => MouseWheelMessage.TryReadCore(source, out message),
            MessageType.Key => KeyMessage.TryReadCore(source, out message),
            MessageType.VideoSettings => VideoSettingsMessage.TryReadCore(source, out message),
            MessageType.SelectDisplay => SelectDisplayMessage.TryReadCore(source, out message),
            MessageType.Sas => SasMessage.TryReadCore(source, out message),
            MessageType.ReleaseAll => ReleaseAllMessage.TryReadCore(source, out message),
            MessageType.AudioEnable => AudioEnableMessage.TryReadCore(source, out message),
            MessageType.Manette => ManetteMessage.TryReadCore(source, out message),
            MessageType.Micro => MicroMessage.TryReadCore(source, out message),
            MessageType.TexteSaisi => TexteSaisiMessage.TryReadCore(source, out message),
            MessageType.Ping => PingMessage.TryReadCore(source, out message),
            MessageType.Pong => PongMessage.TryReadCore(source, out message),
            MessageType.BasculeRoute => BasculeRouteMessage.TryReadCore(source, out message),
            MessageType.RapportReception => RapportReceptionMessage.TryReadCore(source, out message),
            MessageType.SourisRelative => SourisRelativeMessage.TryReadCore(source, out message),
            MessageType.FichiersRequete => RequeteFichiersMessage.TryReadCore(source, out message),
            MessageType.FichiersReponse => ReponseFichiersMessage.TryReadCore(source, out message),
            MessageType.FichiersAnnonce => AnnonceTransfertMessage.TryReadCore(source, out message),
            MessageType.FichiersMorceau => MorceauTransfertMessage.TryReadCore(source, out message),
            MessageType.FichiersEtat => EtatTransfertFichiersMessage.TryReadCore(source, out message),
            MessageType.RelaisSession => RelaisSessionMessage.TryReadCore(source, out message),
            MessageType.SalonRequete => RequeteSalonMessage.TryReadCore(source, out message),
            MessageType.SalonCatalogue => CatalogueSalonMessage.TryReadCore(source, out message),
            MessageType.SalonJaquette => JaquetteSalonMessage.TryReadCore(source, out message),
            MessageType.SalonEtat => EtatSalonMessage.TryReadCore(source, out message),
            MessageType.FormeCurseur => FormeCurseurMessage.TryReadCore(source, out message),
            MessageType.PressePapiersImage => PressePapiersImageMessage.TryReadCore(source, out message),
            _ => false,
        };
    }
}
