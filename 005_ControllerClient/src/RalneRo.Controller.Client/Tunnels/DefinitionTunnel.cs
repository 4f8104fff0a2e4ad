/*
 * Describes one tunnel, from a local listen endpoint to a target host and port. It offers a
 * display label and a validation check.
 */
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Tunnels;
public sealed record DefinitionTunnel(SensTunnel Sens, ProtocoleTunnel Protocole, string AdresseEcoute, ushort PortEcoute, string HoteCible, ushort PortCible)
{
    public string Libelle => $"{(Protocole == ProtocoleTunnel.Tcp ? "TCP" : "UDP")} {(AdresseEcoute.Length > 0 ? AdresseEcoute : "127.0.0.1")}:{PortEcoute} → {HoteCible}:{PortCible}";
    /// <summary>
    /// Returns the message of the first failed check, or null if all pass. The listen address must
    /// pass both the syntax check and local resolution.
    /// </summary>
    public string? Valider()
    {
        if (!Enum.IsDefined(Protocole)) return "Protocole inconnu.";
        if (!AdresseTunnel.EstValide(AdresseEcoute, true) || AdresseLocale.Resoudre(AdresseEcoute) == null) return "Adresse d'écoute invalide (adresse IP attendue, par exemple 127.0.0.1).";
        if (HoteCible.Length == 0 || !AdresseTunnel.EstValide(HoteCible, false)) return "Destination invalide (nom d'hôte ou adresse IP attendu).";
        if (PortCible == 0) return "Port de destination invalide (1 à 65535).";
        return null;
    }
}
