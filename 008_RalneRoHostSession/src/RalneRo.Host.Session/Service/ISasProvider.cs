namespace RalneRo.Host.Session.Service;

using System.IO.Pipes;

/// <summary>Déclenche l'envoi du SAS depuis un processus de session.</summary>
public interface ISasProvider
{
    /// <summary>Délègue l'appel à l'agent et renvoie le résultat obtenu.</summary>
    Task<string> EnvoyerSasAsync(CancellationToken ct);
}

/// <summary>Conventions du tuyau de session au service, mutualisées entre client et serveur.</summary>
public static class SasIpc
{
    /// <summary>Nom du tuyau côté session, champ nom nommé espace local.</summary>
    public const string NomTuyau = "RalneRo.Sas";

    public const byte Requete = (byte)'S';
    public const byte Accord = (byte)'A';
    public const byte Refus = (byte)'E';
}
