namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Écriture d'une image PNG dans le presse-papiers local.
/// </summary>
public interface IPressePapiersImages
{
    /// <summary>
    /// Takes encoded PNG bytes, not raw pixels.
    /// </summary>
    uint EcrireImage(byte[] png);
}
