namespace RalneRo.Host.Session.Controle;

// Aiguillage des touches du clavier en mode jeu : suit les touches enfoncées, repère les
// raccourcis réservés au poste local (Ctrl+Alt+P/F/M), les répétitions automatiques et les
// touches déjà envoyées par la fenêtre depuis au plus 1500 ms.
internal sealed class AiguillageClavierJeu
{
    private const int VkP = 0x50, VkF = 0x46, VkM = 0x4D;
    private readonly HashSet<int> _enfoncees = new();
    private readonly Dictionary<int, long> _parLaFenetre = new();
    private readonly object _verrou = new();
    private static int _prechauffe;

    public Func<long> Horloge { get; init; } = () => Environment.TickCount64;

    // Amorce des chemins de traitement, une fois par processus.
    public static void Prechauffer()
    {
        if (Interlocked.Exchange(ref _prechauffe, 1) != 0) return;
        var a = new AiguillageClavierJeu();
        a.FenetrePeutEnvoyer(0x41);
        a.Traiter(0xA2, true);               // VK_LCONTROL
        a.Traiter(0xA4, true);               // VK_LMENU (Alt)
        a.Traiter(VkF, true);                // VK_F → BasculerPleinEcran
        a.Traiter(0x41, true);               // VK_A
        a.Traiter(0x41, true);               // répétition automatique
        a.Traiter(0x41, false);
        a.Reinitialiser();
    }

    public void Reinitialiser()
    {
        lock (_verrou) _enfoncees.Clear();
    }

    public bool FenetrePeutEnvoyer(int vk)
    {
        lock (_verrou)
        {
            if (_enfoncees.Contains(vk)) return false;
            _parLaFenetre[vk] = Horloge();
            return true;
        }
    }

    public ActionToucheJeu Traiter(int vk, bool enfonce)
    {
        lock (_verrou) return TraiterVerrouille(vk, enfonce);
    }

    private ActionToucheJeu TraiterVerrouille(int vk, bool enfonce)
    {
        if (!enfonce)
        {
            // Touche relâchée : toujours transmise, le suivi l'oublie.
            _enfoncees.Remove(vk);
            return ActionToucheJeu.Transmettre;
        }

        // Répétition automatique d'une touche déjà enfoncée, raccourcis compris.
        if (!_enfoncees.Add(vk)) return ActionToucheJeu.Repetition;

        // Ctrl+Alt+P/F/M : raccourcis réservés au poste local.
        if (EstEnfoncee(0x11, 0xA2, 0xA3)      // Ctrl
            && EstEnfoncee(0x12, 0xA4, 0xA5))  // Alt
        {
            if (vk == VkP) return ActionToucheJeu.Liberer;
            if (vk == VkF) return ActionToucheJeu.BasculerPleinEcran;
            if (vk == VkM) return ActionToucheJeu.MenuSalon;
        }

        // Touche déjà envoyée par la fenêtre il y a au plus 1500 ms : pas de second envoi.
        if (_parLaFenetre.Remove(vk, out var tic) && Horloge() - tic <= 1500)
            return ActionToucheJeu.DejaEnvoyee;

        return ActionToucheJeu.Transmettre;
    }

    private bool EstEnfoncee(params int[] vks) => vks.Any(_enfoncees.Contains);
}
