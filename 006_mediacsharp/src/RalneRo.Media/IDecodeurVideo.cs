namespace RalneRo.Media;

/// <summary>
/// Décodeur vidéo : l'API n'expose que des types .NET primitifs, aucun type FFmpeg.AutoGen.
/// </summary>
public interface IDecodeurVideo : IDisposable
{
    /// <summary>Pousse une unité d'accès AnnexB ; retourne le nombre d'images achevées par le
    /// décodeur (0 ou 1 en décodage normal).</summary>
    int Nourrir(ReadOnlySpan<byte> paquetAnnexB);

    /// <summary>Dimensions de la dernière image décodée (0×0 tant qu'aucune n'a été livrée).</summary>
    int LargeurDerniere { get; }
    /// <summary>
    /// Both dimensions are 0 until the first image arrives. The buffer given to CopierDerniere must
    /// hold HauteurDerniere rows of pas bytes, with pas at least LargeurDerniere × 4.
    /// </summary>
    int HauteurDerniere { get; }

    /// <summary>Copie la dernière image, convertie en BGRA, dans un tampon de pas arbitraire.</summary>
    void CopierDerniere(nint destination, int pas);

    /// <summary>Vrai si le décodage matériel est actif.</summary>
    bool Materiel => false;

    /// <summary>Vrai quand la dernière image peut être présentée sans la copier en CPU.</summary>
    bool RenduDirect => false;

    /// <summary>
    /// Dernière image matérielle présentable sans copie ; <c>null</c> par défaut.
    /// </summary>
    object? ImageDirecte => null;
}
