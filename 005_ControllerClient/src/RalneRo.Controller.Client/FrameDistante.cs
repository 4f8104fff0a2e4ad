using Avalonia.Media.Imaging;
using RalneRo.Protocol;

namespace RalneRo.Controller.Client;

/// <summary>
/// Image distante déjà décodée en bitmap, prête à afficher ; <paramref name="Materiel"/> indique
/// un décodage matériel.
/// </summary>
public sealed record FrameDistante(Bitmap Bitmap, int Largeur, int Hauteur, FrameFormat Format, bool Materiel);
