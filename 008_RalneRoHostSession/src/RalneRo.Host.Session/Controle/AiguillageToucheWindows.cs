using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Controle;

// Aiguillage des touches Windows (Win, Alt-Tab, Alt-F4, Alt/Ctrl-Échap) : décide si une
// touche est transmise au poste distant, laissée au poste local ou déjà envoyée par la
// fenêtre.
internal sealed class AiguillageToucheWindows
{
    private const int VkTab = 0x09;
    private const int VkEchap = 0x1B;
    private const int VkF4 = 0x73;
    private const int VkF = 0x46;
    private const int VkM = 0x4D;

    // Délai au-delà duquel un envoi annoncé par la fenêtre n'est plus tenu pour un doublon.
    public const long FenetreDoublonMs = 1500;

    // Touches actuellement transmises.
    public IReadOnlyCollection<int> Enfoncees
    {
        get { lock (_verrou) return [.. _transmises]; }
    }

    public bool EstTransmise(int vk)
    {
        lock (_verrou) return _transmises.Contains(vk);
    }

    // La fenêtre annonce l'envoi d'une touche ; refusé si la touche est déjà transmise.
    public bool FenetrePeutEnvoyer(int vk)
    {
        lock (_verrou)
        {
            if (_transmises.Contains(vk)) return false;
            _parLaFenetre[vk] = Horloge();
            return true;
        }
    }

    private bool PrendreEnvoiFenetre(int vk)
    {
        // The announcement is removed even when stale: announced at 1000 and seen at 2600 gives
        // 1600 > 1500, so it is not a duplicate.
        if (!_parLaFenetre.Remove(vk, out var tic) || Horloge() - tic > FenetreDoublonMs) return false;
        _transmises.Add(vk);
        return true;
    }

    // Oublie toutes les touches suivies.
    public void Reinitialiser()
    {
        lock (_verrou)
        {
            _transmises.Clear();
            _modsTenus.Clear(); _rattrapes.Clear();
        }
    }

    private readonly object _verrou = new();
    private readonly HashSet<int> _transmises = new();
    private readonly HashSet<int> _modsTenus = new();   // touches modificatrices tenues
    // Modificateurs transmis en rattrapage avant une autre touche ; leur relâchement est
    // transmis et laissé aussi au poste local.
    private readonly HashSet<int> _rattrapes = new();
    private readonly Dictionary<int, long> _parLaFenetre = new();

    // Horloge monotone, remplaçable pour les tests.
    public Func<long> Horloge { get; init; } = () => Environment.TickCount64;

    private static int _prechauffe;

    // Amorce des chemins de traitement, une fois par processus.
    public static void Prechauffer()
    {
        // Only the first caller, even among concurrent ones, runs the warm-up.
        if (Interlocked.Exchange(ref _prechauffe, 1) != 0) return;
        var a = new AiguillageToucheWindows();
        a.Traiter(0xA4, true, false, false, out _);            // VK_LMENU (Alt)
        a.Traiter(VkTab, true, true, false, out _);           // Alt-Tab
        a.Traiter(0x5B, true, true, true, out _);             // VK_LWIN
        a.Traiter(0x5B, true, true, true, out _);             // répétition
        a.Traiter(0x52, true, true, true, out _);             // Win-R
        a.FenetrePeutEnvoyer(0x41);
        a.Traiter(0x41, true, true, true, out _, true);
        a.Traiter(VkF, true, true, true, out _, true);
        // Enfoncees is a copy, so releasing keys while enumerating does not modify the set being
        // read.
        foreach (var vk in a.Enfoncees)
            a.Traiter(vk, false, true, true, out _, true);
        a.Reinitialiser();
    }

    public static bool EstToucheWindows(int vk) => vk is 0x5B or 0x5C;
    private static bool EstAlt(int vk) => vk is 0x12 or 0xA4 or 0xA5;
    private static bool EstCtrl(int vk) => vk is 0x11 or 0xA2 or 0xA3;
    private static bool EstMaj(int vk) => vk is 0x10 or 0xA0 or 0xA1;

    // `prise` : la touche est interceptée sur le poste local.
    // `modsDejaTransmis` : les modificateurs tenus ont déjà été transmis.
    // `tout` : toutes les touches sont transmises.
    // `avant` reçoit les modificateurs tenus à transmettre avant la touche.
    public ActionToucheWindows Traiter(
        int vk, bool enfonce, bool prise, bool modsDejaTransmis,
        out IReadOnlyList<int> avant, bool tout = false)
    {
        lock (_verrou) return TraiterVerrouille(vk, enfonce, prise, modsDejaTransmis, out avant, tout);
    }

    private ActionToucheWindows TraiterVerrouille(
        int vk, bool enfonce, bool prise, bool modsDejaTransmis,
        out IReadOnlyList<int> avant, bool tout)
    {
        avant = Array.Empty<int>();
        // Held modifiers are tracked before any other branch, so presses left local or repeated
        // still count toward Alt/Ctrl detection.
        if (EstAlt(vk) || EstCtrl(vk) || EstMaj(vk)) { if (enfonce) _modsTenus.Add(vk); else _modsTenus.Remove(vk); }
        if (!enfonce)
        {
            // A release whose press was never transmitted stays local; a caught-up modifier's
            // release goes both ways.
            if (!_transmises.Remove(vk)) return ActionToucheWindows.Laisser;
            return _rattrapes.Remove(vk) ? ActionToucheWindows.TransmettreEtLaisser : ActionToucheWindows.Transmettre;
        }
        // Auto-repeat of a transmitted key is reported without changing state.
        if (_transmises.Contains(vk)) return ActionToucheWindows.Repetition;
        var toucheWindows = _transmises.Any(EstToucheWindows);
        var alt = _modsTenus.Any(EstAlt);
        var ctrl = _modsTenus.Any(EstCtrl);
        // && binds tighter than ||, so this reads (Tab and Alt) or (F4 and Alt) or (Escape and
        // (Alt or Ctrl)).
        var sortDeTache = vk == VkTab && alt || vk == VkF4 && alt || (vk == VkEchap && (alt || ctrl));
        var phaseLocaleMenu = tout && ctrl && alt;
        // In full mode, Ctrl+Alt+F and Ctrl+Alt+M are handled locally and never reach the remote
        // side.
        if (phaseLocaleMenu && vk is VkF or VkM)
            return vk == VkF ? ActionToucheWindows.BasculerPleinEcran : ActionToucheWindows.MenuSalon;
        var prendreFenetre = toucheWindows || tout || (prise && (EstToucheWindows(vk) || sortDeTache));
        // A window announcement consumed here still marks the key transmitted, so its later
        // release is transmitted rather than left local.
        if (prendreFenetre && PrendreEnvoiFenetre(vk)) return ActionToucheWindows.DejaEnvoyee;
        // While a Windows key is held remotely, every new press follows it so the whole
        // combination such as Win-R reaches the remote side.
        if (toucheWindows) { _transmises.Add(vk); return ActionToucheWindows.Transmettre; }

        if (tout)
        {
            // Modificateurs tenus non encore transmis : transmis avant la touche.
            var passes = _modsTenus.Where(m => m != vk && !_transmises.Contains(m)).ToList();
            foreach (var m in passes) { _transmises.Add(m); _rattrapes.Add(m); }
            avant = passes;
            _transmises.Add(vk); return ActionToucheWindows.Transmettre;
        }

        if (prise && (EstToucheWindows(vk) || sortDeTache))
        {
            if (!modsDejaTransmis)
            {
                var passes = _modsTenus.Where(m => !_transmises.Contains(m)).ToList();
                foreach (var m in passes) { _transmises.Add(m); _rattrapes.Add(m); }
                avant = passes;
            }
            _transmises.Add(vk); return ActionToucheWindows.Transmettre;
        }
        return ActionToucheWindows.Laisser;
    }
}
