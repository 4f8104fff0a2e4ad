using RalneRo.Protocol;

namespace RalneRo.Host.Session.Capture;

/// <summary>
/// Écran synthétique (mode simulation, essais) : un seul moniteur de
/// <c>largeur × hauteur</c>, un dégradé fixe traversé par une bande verticale
/// qui avance à chaque capture — chaque image est nouvelle.
/// </summary>
public sealed class SyntheticScreenCapturer : IScreenCapturer
{
    private const int LargeurBande = 32;
    private const int PasBande = 8;

    private readonly int _largeur, _hauteur;
    private readonly byte[] _fond;
    private int _position;

    public SyntheticScreenCapturer(int largeur, int hauteur)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(largeur, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(hauteur, 1);
        _largeur = largeur;
        _hauteur = hauteur;
        _fond = new byte[largeur * hauteur * 4];
        for (int y = 0; y < hauteur; y++)
        for (int x = 0; x < largeur; x++)
        {
            int i = (y * largeur + x) * 4;
            _fond[i] = (byte)(255 * (x + y) / (largeur + hauteur)); // B
            _fond[i + 1] = (byte)(255 * y / hauteur);                // G
            _fond[i + 2] = (byte)(255 * x / largeur);                // R
            _fond[i + 3] = 255;
        }
    }

    public IReadOnlyList<MonitorInfo> EnumererMoniteurs() => [new MonitorInfo(0, 0, 0, _largeur, _hauteur, true, 1)];

    public CapturedScreen Capturer(int indexMoniteur)
    {
        var image = (byte[])_fond.Clone();
        int debut = _position;
        _position = (_position + PasBande) % _largeur;
        int fin = Math.Min(_largeur, debut + LargeurBande);
        for (int y = 0; y < _hauteur; y++)
            image.AsSpan((y * _largeur + debut) * 4, (fin - debut) * 4).Fill(255);
        return new CapturedScreen(_largeur, _hauteur, image) { Version = VersionsCapture.Suivante() };
    }

    public void Dispose() { }
}
