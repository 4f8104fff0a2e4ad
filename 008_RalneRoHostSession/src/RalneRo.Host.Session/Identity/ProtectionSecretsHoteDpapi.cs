using System.Runtime.Versioning;

namespace RalneRo.Host.Session.Identity;

/// <summary>Protection des secrets de l'hôte sous Windows : <see cref="Dpapi"/> (CurrentUser).</summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectionSecretsHoteDpapi : IProtectionSecretsHote
{
    public static ProtectionSecretsHoteDpapi Instance { get; } = new();

    public string Proteger(string clair) => Dpapi.Proteger(clair);

    public string? Deproteger(string? protege) => Dpapi.Deproteger(protege);

    public string ProtegerOctets(ReadOnlySpan<byte> donnees) => Dpapi.ProtegerOctets(donnees);

    public byte[]? DeprotegerOctets(string? protege) => Dpapi.DeprotegerOctets(protege);
}
