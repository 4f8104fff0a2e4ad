namespace RalneRo.Host.Service;

/// <summary>
/// Protocole du tuyau du sas entre le service et l'agent utilisateur : le service écrit un octet de
/// requête et lit la décision : un <see cref="Accord"/> ou un <see cref="Refus"/>.
/// Toute autre réponse vaut refus.
/// </summary>
public static class SasIpc
{
  /// <summary>Nom du tuyau (suffixe de `\\.\pipe\`) côté agent.</summary>
  public const string NomTuyau = "RalneRo.Sas";

  /// <summary>Requête envoyée par le service.</summary>
  public const byte Requete = (byte)'S';

  /// <summary>Accord.</summary>
  public const byte Accord = (byte)'A';

  /// <summary>Refus. Toute autre réponse vaut refus.</summary>
  public const byte Refus = (byte)'E';
}
