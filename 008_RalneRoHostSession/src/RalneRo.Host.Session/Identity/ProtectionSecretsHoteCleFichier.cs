using RalneRo.Controller.Core.Carnet;

namespace RalneRo.Host.Session.Identity;

/// <summary>
/// Protection des secrets de l'hôte hors Windows : AES-GCM sous une clé gardée
/// dans le dossier d'état (fichier <c>0600</c>, voir <see cref="ProtectionCleFichier"/>).
/// Une clé remplacée ou altérée rend les secrets illisibles (<c>null</c>).
/// </summary>
public sealed class ProtectionSecretsHoteCleFichier : IProtectionSecretsHote
{
    private readonly ProtectionCleFichier _cle;

    public ProtectionSecretsHoteCleFichier(string dossier) => _cle = new ProtectionCleFichier(dossier);

    /// <summary>Fichier de la clé.</summary>
    public string Fichier => _cle.Fichier;

    public string Proteger(string clair) => _cle.Proteger(clair)!;

    public string? Deproteger(string? protege) => _cle.Deproteger(protege);

    public string ProtegerOctets(ReadOnlySpan<byte> donnees) => _cle.ProtegerOctets(donnees);

    public byte[]? DeprotegerOctets(string? protege) => _cle.DeprotegerOctets(protege);
}
