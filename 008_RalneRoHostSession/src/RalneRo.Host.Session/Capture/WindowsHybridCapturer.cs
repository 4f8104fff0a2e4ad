using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using RalneRo.Protocol;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Session.Capture;

/// <summary>
/// Capture DXGI en première voie, GDI en repli : d'abord la duplication DXGI
/// (<see cref="WindowsDxgiCapturer"/>) chaque trame ; cinq échecs d'affilée (ou un
/// échec durable : sortie refusée à la duplication) font basculer en GDI pour une durée
/// croissante (<see cref="DureeGel"/>), puis DXGI est retenté. Le premier repli est
/// signalé au journal.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHybridCapturer : IScreenCapturer, IDisposable
{
    /// <summary>Échecs d'affilée avant le repli.</summary>
    public const int SeuilBasculeGdi = 5;

    /// <summary>Délai de base avant une nouvelle tentative DXGI depuis le repli.</summary>
    public static readonly TimeSpan GelDxgi = TimeSpan.FromSeconds(60);

    /// <summary>Plafond du délai entre deux tentatives DXGI.</summary>
    public static readonly TimeSpan GelDxgiMax = TimeSpan.FromMinutes(10);

    private readonly ILogger _logger;
    private readonly WindowsScreenCapturer _gdi;
    private readonly WindowsDxgiCapturer _dxgi;
    private int _echecsDxgi;
    private bool _repliSignale;
    /// <summary>Replis enchaînés depuis la dernière capture DXGI réussie — alimente l'attente croissante.</summary>
    private int _bascules;
    /// <summary>Le plafond d'attente a été atteint et signalé — pas de message répété à chaque essai.</summary>
    private bool _gelMaxSignale;
    private DateTime _gelDxgiJusqu = DateTime.MinValue;
    private DateTime _dernierLogNoire = DateTime.MinValue;

    /// <summary>
    /// Délai avant la <paramref name="bascule"/>-ième tentative DXGI consécutive :
    /// 60 s, 2 min, 4 min, 8 min, plafond dix minutes.
    /// Un changement de bureau ou d'affichage remet l'attente à zéro (<see cref="ChangementBureau"/>).
    /// </summary>
    internal static TimeSpan DureeGel(int bascule)
    {
        // Shift 0 to 10 keeps the long from overflowing; a bascule of 0 or less gives 60 s. For
        // example, bascule 5 gives 60 s << 4 = 960 s, capped at 600 s.
        var facteur = Math.Clamp(bascule - 1, 0, 10);
        var ticks = GelDxgi.Ticks << facteur;
        return ticks >= GelDxgiMax.Ticks ? GelDxgiMax : TimeSpan.FromTicks(ticks);
    }

    public WindowsHybridCapturer(ILogger logger)
    {
        _logger = logger;
        _gdi = new WindowsScreenCapturer(logger);
        _dxgi = new WindowsDxgiCapturer(logger);
    }

    public IReadOnlyList<MonitorInfo> EnumererMoniteurs() => _gdi.EnumererMoniteurs();

    public CapturedScreen? Capturer(int indexMoniteur)
    {
        // A missing index gives the default entry; its zero size returns null without trying
        // either backend or counting a failure.
        var moniteur = EnumererMoniteurs().FirstOrDefault(m => m.Index == indexMoniteur);
        if (moniteur.Width <= 0 || moniteur.Height <= 0)
            return null;

        // While frozen, DXGI is skipped entirely and the frame comes from GDI.
        if (DateTime.UtcNow >= _gelDxgiJusqu)
        {
            var image = _dxgi.Capturer(moniteur);
            if (image != null)
            {
                // Recovery is logged only when the fallback was announced, so a lone failure below
                // the threshold stays silent.
                if (_repliSignale)
                    _logger.LogInformation("Capture DXGI rétablie : fin du repli GDI.");
                _echecsDxgi = 0;
                _bascules = 0;
                _repliSignale = false;
                _gelMaxSignale = false;
                SignalerSiTresNoire(image, "DXGI");
                return image;
            }

            _echecsDxgi++;
            var durable = _dxgi.DernierEchecDurable;
            // A lasting failure triggers the fallback at once, without waiting for five.
            if (_echecsDxgi >= SeuilBasculeGdi || durable)
            {
                _bascules++;
                var attente = DureeGel(_bascules);
                _gelDxgiJusqu = DateTime.UtcNow + attente;
                // The next DXGI round after the freeze needs five new failures again.
                _echecsDxgi = 0;
                // Only the first fallback of a run logs at Information; later ones stay silent
                // until the cap is reached, then warn once.
                if (!_repliSignale)
                {
                    _repliSignale = true;
                    _logger.LogInformation(
                        "{Raison} : repli capture GDI pour {Duree:F0} s.",
                        durable ? "DXGI refuse de dupliquer cet écran" : $"{SeuilBasculeGdi} échecs DXGI consécutifs",
                        attente.TotalSeconds);
                }
                else if (attente >= GelDxgiMax && !_gelMaxSignale)
                {
                    _gelMaxSignale = true;
                    _logger.LogWarning(
                        "DXGI toujours refusé : capture GDI, nouvel essai toutes les {Minutes:F0} min (un changement de bureau en redonne un tout de suite). Causes connues : bureau HDR, carte qui ne pilote pas l'écran, pilote d'affichage de base.",
                        GelDxgiMax.TotalMinutes);
                }
            }
        }

        // This is reached both while frozen and after a DXGI failure below the threshold, so a
        // failed DXGI frame is still replaced by a GDI one.
        var trame = _gdi.Capturer(moniteur);
        if (trame != null)
            SignalerSiTresNoire(trame, "GDI");
        return trame;
    }

    /// <summary>
    /// Signale une frame presque entièrement noire — sans jamais l'écarter. Au plus un
    /// message toutes les deux secondes.
    /// </summary>
    private void SignalerSiTresNoire(CapturedScreen image, string backend)
    {
        var luminance = image.LuminanceEchantillonnee();
        if (luminance is null || luminance >= 4)
            return;
        var maintenant = DateTime.UtcNow;
        // The two-second limit is shared by both backends.
        if (maintenant - _dernierLogNoire < TimeSpan.FromSeconds(2))
            return;
        _dernierLogNoire = maintenant;
        _logger.LogWarning("Capture {Backend} : frame quasi entièrement noire (luminance échantillonnée {Lum:0.0}/255, {Largeur}x{Hauteur}).",
            backend, luminance, image.Width, image.Height);
    }

    public void ChangementBureau()
    {
        _dxgi.Reinitialiser(); // duplications périmées, recréées au prochain moniteur demandé
        // MinValue makes the next capture try DXGI regardless of the current freeze.
        _gelDxgiJusqu = DateTime.MinValue; // DXGI retenté tout de suite
        _echecsDxgi = 0;
        _bascules = 0; // l'attente repart de zéro
        _gelMaxSignale = false;
    }

    /// <summary>
    /// Only the DXGI device is released; GDI keeps its resources.
    /// </summary>
    public void LibererRessources() => _dxgi.LibererDevice();

    public void Dispose()
    {
        _dxgi.Dispose();
        _gdi.Dispose();
    }
}
