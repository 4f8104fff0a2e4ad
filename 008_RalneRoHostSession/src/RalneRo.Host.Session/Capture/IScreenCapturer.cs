using RalneRo.Protocol;

namespace RalneRo.Host.Session.Capture;

/// <summary>Source de captures d'un écran.</summary>
public interface IScreenCapturer : IDisposable
{
    /// <summary>Moniteurs de l'écran courant.</summary>
    IReadOnlyList<MonitorInfo> EnumererMoniteurs();

    /// <summary>Capture l'affichage d'<paramref name="indexMoniteur"/> (cf. <see cref="CapturedScreen"/>).</summary>
    CapturedScreen Capturer(int indexMoniteur);

    /// <summary>Le bureau a changé. <b>Sans effet par défaut.</b></summary>
    void ChangementBureau() { }

    /// <summary>Relâcher les ressources du bureau que l'appelant quitte. <b>Sans effet par défaut.</b></summary>
    void LibererRessources() { }
}
