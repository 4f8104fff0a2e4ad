using System.IO.Compression;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client.Fichiers;

/// <summary>
/// Compression des morceaux par Deflate.
/// Chaque morceau est comprimé tout seul — jamais de flux à travers les morceaux —
/// pour qu'une reconnexion reprenne n'importe où sans reposer l'état du compresseur.
/// </summary>
public sealed class CompressionMorceaux
{
    /// <summary>Échecs consécutifs avant d'abandonner sur le fichier (données sans doute déjà compressées).</summary>
    public const int EchecsAvantAbandon = 3;

    /// <summary>Autorise la compression côté sortant.</summary>
    public bool Permise { get; init; } = true;

    /// <summary>Octets bruts et émis des morceaux effectivement comprimés.</summary>
    public long OctetsBrutsCompresses { get; private set; }
    public long OctetsEmisCompresses { get; private set; }

    private bool _actif;
    private int _echecs;

    /// <summary>
    /// Inutile de comprimer ce qui l'est déjà : l'essai serait un coût sans gain,
    /// décidé ici sur la seule extension.
    /// </summary>
    public static bool Compressible(string chemin)
        => !DejaCompresses.Contains(Path.GetExtension(chemin));

    public void NouveauFichier(string chemin)
    {
        _actif = Permise && Compressible(chemin);
        _echecs = 0;
    }

    /// <summary>
    /// Compression du morceau s'il y gagne au moins un dixième ; sinon brut. Après
    /// <see cref="EchecsAvantAbandon"/> échecs consécutifs, le reste du fichier part brut.
    /// Le tampon rendu est valable jusqu'à l'appel suivant.
    /// </summary>
    public (CodageMorceau Codage, ReadOnlyMemory<byte> Donnees) Coder(ReadOnlyMemory<byte> brut)
    {
        if (!_actif || brut.Length < 512)
        {
            return (CodageMorceau.Brut, brut);
        }
        _sortie.SetLength(0);
        using (var deflate = new DeflateStream(_sortie, CompressionLevel.Fastest, leaveOpen: true))
        {
            deflate.Write(brut.Span);
        }
        if (_sortie.Length <= brut.Length * 9 / 10)
        {
            _echecs = 0;
            OctetsBrutsCompresses += brut.Length;
            OctetsEmisCompresses += _sortie.Length;
            return (CodageMorceau.Deflate, _sortie.GetBuffer().AsMemory(0, (int)_sortie.Length));
        }
        if (++_echecs >= EchecsAvantAbandon)
        {
            _actif = false;
        }
        return (CodageMorceau.Brut, brut);
    }

    /// <summary>
    /// Remet son brut dans un morceau reçu. Une décompression qui ne donne pas exactement
    /// la taille annoncée lève <see cref="InvalidDataException"/>.
    /// </summary>
    public static int Decoder(MorceauTransfertMessage morceau, byte[] destination)
    {
        if (morceau.Codage == CodageMorceau.Brut)
        {
            morceau.Donnees.Span.CopyTo(destination);
            return morceau.Donnees.Length;
        }
        using var src = new MemoryStream(morceau.Donnees.ToArray(), writable: false);
        using var deflate = new DeflateStream(src, CompressionMode.Decompress);
        var lu = 0;
        while (lu < morceau.TailleBrute)
        {
            var n = deflate.Read(destination, lu, morceau.TailleBrute - lu);
            if (n == 0)
            {
                break;
            }
            lu += n;
        }
        if (lu != morceau.TailleBrute || deflate.ReadByte() != -1)
        {
            throw new InvalidDataException("Morceau compressé invalide : sa taille ne correspond pas à l'annonce.");
        }
        return lu;
    }

    private readonly MemoryStream _sortie = new(ProtocolLimits.MaxMorceauFichierBytes);

    private static readonly HashSet<string> DejaCompresses = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".gz", ".tgz", ".bz2", ".xz", ".zst", ".lz4", ".lzma", ".cab", ".msi", ".msix", ".appx",
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".avif", ".jxl",
        ".mp4", ".mkv", ".avi", ".mov", ".webm", ".m4v", ".wmv", ".flv", ".ts",
        ".mp3", ".aac", ".ogg", ".opus", ".flac", ".m4a", ".wma",
        ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".epub",
        ".jar", ".apk", ".nupkg", ".whl", ".pdf",
    };
}
