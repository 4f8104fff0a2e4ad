using RalneRo.Protocol;

namespace RalneRo.Controller.Client;

/// <summary>
/// Image décodée à présenter telle quelle, sans copie dans un bitmap : <paramref name="Image"/> est
/// la surface du décodeur (voir <see cref="ImageDecodee.ImageDirecte"/>).
/// </summary>
public sealed record FrameDirecte(int Largeur, int Hauteur, bool Materiel, FrameFormat Format, object? Image);
