namespace RalneRo.Host.Session.Identity;

/// <summary>Protège les secrets d'identité persistés du côté portable.</summary>
public interface IProtectionSecretsHote
{
    /// <summary>Protège une chaîne avant persistance.</summary>
    string Proteger(string clair);

    /// <summary>Reconstitue la chaîne claire après lecture disque ; <c>null</c> si absente ou illisible.</summary>
    string? Deproteger(string? protege);

    /// <summary>Protège un bloc d'octets avant persistance.</summary>
    string ProtegerOctets(ReadOnlySpan<byte> donnees);

    /// <summary>Reconstitue un bloc d'octets après lecture disque ; <c>null</c> si absent ou illisible.</summary>
    byte[]? DeprotegerOctets(string? protege);
}
