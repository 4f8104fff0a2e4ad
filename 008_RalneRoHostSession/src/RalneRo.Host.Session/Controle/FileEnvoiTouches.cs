using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Session.Diagnostic;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// L'ordre des touches, tenu sur un fil réservé à la frappe clavier.
/// </summary>
internal sealed class FileEnvoiTouches : IDisposable
{
    private readonly Action<int, bool> _envoyer;
    /// <summary>
    /// A single consumer thread drains this queue, so presses and releases go out in the order they
    /// were queued.
    /// </summary>
    private readonly BlockingCollection<(int Vk, bool Enfonce)> _file = new(new ConcurrentQueue<(int, bool)>());
    private readonly Thread _fil;

    /// <param name="envoyer">La remontée d'une touche.</param>
    public FileEnvoiTouches(Action<int, bool> envoyer)
    {
        _envoyer = envoyer;
        _fil = new Thread(Boucle)
        {
            IsBackground = true,
            Name = "RalneRo envoi clavier",
            Priority = ThreadPriority.AboveNormal,
        };
        _fil.Start();
    }

    public void Enfiler(int vk, bool enfonce)
    {
        // After Dispose, Add throws, and keys that arrive late are dropped.
        try { _file.Add((vk, enfonce)); }
        catch (InvalidOperationException) { /* déjà arrêté : la session se ferme */ }
    }

    public void Dispose()
    {
        _file.CompleteAdding();
        // Waits at most 500 ms for the keys still queued. The thread is a background one, so it
        // does not keep the process alive.
        _fil.Join(millisecondsTimeout: 500);
    }

    private void Boucle()
    {
        foreach (var (vk, enfonce) in _file.GetConsumingEnumerable())
        {
            try { _envoyer(vk, enfonce); }
            // Une touche n'en emporte pas le flux.
            catch (Exception ex) { JournalAgent.Courant.LogWarning(ex, "Clavier : envoi de la touche VK 0x{Vk:X2} impossible.", vk); }
        }
    }
}
