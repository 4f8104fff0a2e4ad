using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Input;
namespace RalneRo.Host.Session.Controle;
/// <summary>
/// Hook bas niveau qui capte les touches spéciales Windows côté hôte
/// pendant une prise de main, avant qu'elles n'agissent sur le poste
/// local.
/// <para>
/// Un fil dédié tourne une boucle de messages — exigence de
/// <c>WH_KEYBOARD_LL</c> : le système appelle le rappel depuis ce fil.
/// Une touche que le rappel déclare traitée n'est pas transmise à la
/// suite de la chaîne des hooks.
/// </para>
/// </summary>
internal sealed class CaptureClavierSysteme : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const uint WmQuit = 0x0012;

    // LlkhfInjectee (= LLKHF_INJECTED) : l'événement a été injecté (SendInput).
    private const uint LlkhfInjectee = 0x10;

    private readonly Func<int, bool, bool> _surTouche;
    private readonly ProcHook _proc;
    private nint _hook;
    private Thread? _fil;
    private uint _idFil;

    /// <summary>
    /// Retard (de la frappe à la fin du rappel) à partir duquel l'appui
    /// d'une touche Windows captée est suivi du masque du menu Démarrer.
    /// </summary>
    public const uint SeuilMasqueMs = 40;

    public CaptureClavierSysteme(Func<int, bool, bool> surTouche)
    {
        _surTouche = surTouche;
        // Le garder vivant : pas de collecte GC du délégué passé au hook.
        _proc = Rappel;
        // JIT des méthodes du rappel en amont, pour ne pas ralentir la
        // première frappe traitée.
        RuntimeHelpers.PrepareMethod(_proc.Method.MethodHandle);
        RuntimeHelpers.PrepareMethod(surTouche.Method.MethodHandle);
        AiguillageToucheWindows.Prechauffer();
        AiguillageClavierJeu.Prechauffer();
    }

    /// <summary>
    /// True si le hook bas niveau est actuellement posé.
    /// </summary>
    public bool Active => Volatile.Read(ref _fil) is not null;

    public void Activer()
    {
        if (!OperatingSystem.IsWindows()) return;
        lock (_verrou)
        {
            if (_fil is not null) return;    // déjà posé
            var erreur = 0;
            using var pret = new ManualResetEventSlim();
            var fil = new Thread(() => Boucle(pret, out erreur))
            {
                IsBackground = true,
                Name = "RalneRo hook clavier",
                Priority = ThreadPriority.Highest,
            };
            fil.Start();
            pret.Wait(TimeSpan.FromSeconds(2));
            if (_hook == 0)
            {
                RalneRo.Host.Session.Diagnostic.JournalAgent.Courant.LogWarning("Hook clavier : pose refusée par Windows (erreur {Erreur}) — les raccourcis système restent au poste local.", erreur);
                fil.Join(500);
                return;
            }
            _fil = fil;
            // Aucun rappel reçu depuis la pose.
            Interlocked.Exchange(ref _dernierRappel, 0);
        }
    }

    public void Desactiver()
    {
        Thread? fil;
        uint idFil;
        lock (_verrou)
        {
            fil = _fil;
            idFil = _idFil;
            _fil = null;
        }
        if (fil is null) return;    // déjà au repos
        // Le message Quit tiré ici sort le fil de sa boucle ; l'Unhook s'y
        // fait sur le fil qui a posé le hook.
        PostThreadMessage(idFil, WmQuit, nint.Zero, nint.Zero);
        if (!fil.Join(1000))
            JournalAgent.Courant.LogWarning("Hook clavier : le fil du hook ne s'est pas arrêté dans la seconde.");
    }

    public void Reposer()
    {
        Desactiver();
        Activer();
    }

    public void Dispose() => Desactiver();

    private void Boucle(ManualResetEventSlim pret, out int erreur)
    {
        _idFil = GetCurrentThreadId();
        // La file de messages du fil doit exister avant qu'un
        // PostThreadMessage ne la vise.
        PeekMessage(out _, nint.Zero, 0, 0, 0);
        nint hook;
        using (var proc = Process.GetCurrentProcess())
        {
            hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(proc.MainModule?.ModuleName), 0);
        }
        erreur = hook == 0 ? Marshal.GetLastPInvokeError() : 0;
        _hook = hook;
        pret.Set();
        if (hook == 0) return;
        try
        {
            // WH_KEYBOARD_LL exige une boucle de messages active sur ce fil
            // pour que le système puisse appeler le rappel.
            while (GetMessage(out _, nint.Zero, 0, 0) > 0)
            {
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
            _hook = 0;
        }
    }

    private delegate nint ProcHook(int code, nint wParam, nint lParam);

    private struct KbdLlHookStruct
    {
        public uint Vk;
        public uint CodeBalayage;
        public uint Drapeaux;
        public uint Heure;
        public nint Extra;
    }

    private nint Rappel(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var type = (int)wParam;
            var enfonce = type is WmKeyDown or WmSysKeyDown;
            var releve = type is WmKeyUp or WmSysKeyUp;
            if ((enfonce || releve) && ATraiter(Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Drapeaux, Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Extra))
            {
                SignalerInjectionEtrangere(Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Drapeaux, (int)Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Vk);
                var vk = (int)Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Vk;
                // Retard entre la frappe réelle et l'entrée dans le rappel.
                var entreeMs = unchecked((uint)Environment.TickCount) - Marshal.PtrToStructure<KbdLlHookStruct>(lParam).Heure;
                // Heure du dernier rappel, exposée par DernierRappel.
                Interlocked.Exchange(ref _dernierRappel, Environment.TickCount64);
                var horloge = Stopwatch.GetTimestamp();
                try
                {
                    var traitee = _surTouche(vk, enfonce);
                    var total = entreeMs + (uint)Stopwatch.GetElapsedTime(horloge).TotalMilliseconds;
                    if (traitee && MasquerApresRetenue(vk, enfonce, total))
                        if (OperatingSystem.IsWindows()) MasqueMenuDemarrer.Injecter();
                    SignalerRappelLent(horloge, entreeMs, vk);
                    if (traitee)
                        return 1;
                }
                catch (Exception exc)
                {
                    // Jamais d'exception vers le système : la touche reste au poste local.
                    JournalAgent.Courant.LogWarning(exc, "Hook clavier : rappel en faute, touche laissée au poste local.");
                }
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>
    /// Décision du rappel, vérifiable hors du hook : une frappe injectée
    /// par RalneRo n'est pas traitée, une injectée par un autre logiciel
    /// (signalée dans le journal) est traitée comme physique.
    /// </summary>
    public static bool ATraiter(uint drapeaux, nint extra) =>
        (drapeaux & LlkhfInjectee) == 0 || !MarqueInjection.EstLaNotre(extra);

    public static bool MasquerApresRetenue(int vk, bool enfonce, uint retardMs) =>
        enfonce && AiguillageToucheWindows.EstToucheWindows(vk) && retardMs >= SeuilMasqueMs;

    // Frappes injectées par un autre logiciel que notre SendInput (extra sans notre marque) :
    // traitées comme le clavier physique. Signalé une seule fois.
    private static int _injectionEtrangereJournalisee;

    private static void SignalerInjectionEtrangere(uint drapeaux, int vk)
    {
        if ((drapeaux & LlkhfInjectee) == 0 || Interlocked.Exchange(ref _injectionEtrangereJournalisee, 1) != 0) return;
        JournalAgent.Courant.LogInformation("Hook clavier : frappes injectées par un autre logiciel de ce poste (première : VK 0x{Vk:X2}) — traitées comme le clavier physique (elles échappaient au hook : Win agissait sur les deux postes).", vk);
    }

    private void SignalerRappelLent(long debut, uint entreeMs, int vk)
    {
        var rappelMs = Stopwatch.GetElapsedTime(debut).TotalMilliseconds;
        var maintenant = Environment.TickCount64;
        // Rappel traité bien après la frappe : journalisé au plus toutes les 10 s ;
        // un retard d'entrée aberrant (plus d'une minute) est écarté.
        if (entreeMs > 60000 || entreeMs + rappelMs < 100 || maintenant - _dernierRappelLent < 10000)
            return;
        _dernierRappelLent = maintenant;
        JournalAgent.Courant.LogWarning(
            "Hook clavier : touche VK 0x{Vk:X2} traitée {Total:0} ms après sa frappe" +
            " (entrée dans le rappel {Entree} ms, rappel {Rappel:0} ms ; pause totale du ramasse-miettes" +
            " {Pause:0} ms depuis le lancement) — Windows peut laisser passer la touche au poste local.",
            vk, entreeMs + rappelMs, entreeMs, rappelMs,
            GC.GetTotalPauseDuration().TotalMilliseconds);
    }

    private readonly object _verrou = new();
    private long _dernierRappelLent = long.MinValue / 2;
    private long _dernierRappel;
    public long DernierRappel => Interlocked.Read(ref _dernierRappel);

    private struct Msg
    {
        public nint Fenetre;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Heure;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, ProcHook proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    // int et non bool : GetMessage rend -1 en cas d'erreur.
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Msg message, nint fenetre, uint filtreMin, uint filtreMax);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out Msg message, nint fenetre, uint filtreMin, uint filtreMax, uint retrait);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern bool PostThreadMessage(uint idFil, uint message, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? nomModule);
}
