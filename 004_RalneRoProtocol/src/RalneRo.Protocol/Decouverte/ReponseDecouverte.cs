namespace RalneRo.Protocol.Decouverte;

/// <summary>Reponse d'un poste a une demande de decouverte : identifiant, nom, systeme, version et drapeaux.</summary>
public sealed record ReponseDecouverte(string MachineId, string Nom, string Os, string Version, byte Drapeaux = 0);
