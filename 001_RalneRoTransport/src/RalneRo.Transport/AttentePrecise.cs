using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalneRo.Transport;

/// <summary>
/// Attente fine pour le lissage d'émission et la cadence des images. Les délais du runtime avancent
/// par pas grossiers (4 ms sous Linux, 15,6 ms sous Windows) : l'attente est tenue par un fil dédié,
/// qui dort sur une minuterie haute résolution sous Windows, ailleurs sur un événement à la
/// milliseconde. Une instance sert une seule attente à la fois ; son fil naît à la première.
/// </summary>
public sealed class AttentePrecise : IDisposable
{
    private const uint MinuterieHauteResolution = 0x00000002; // CREATE_WAITABLE_TIMER_HIGH_RESOLUTION
    private const uint AccesMinuterie = 0x001F0003;           // TIMER_ALL_ACCESS

    private readonly object _verrou = new();
    private readonly AutoResetEvent _reveil = new(false);
    private readonly MinuterieWindows? _minuterie;
    /// <summary>Reste en deçà duquel l'attente est échue : la demi-milliseconde sans minuterie fine.</summary>
    private readonly long _marge;
    private Thread? _fil;
    private TaskCompletionSource? _attente;
    private long _echeance;
    private bool _dispose;

    public AttentePrecise()
    {
        if (OperatingSystem.IsWindows())
        {
            // Absente avant Windows 10 1803 : on dort alors sur l'événement.
            SafeWaitHandle poignee = CreateWaitableTimerExW(IntPtr.Zero, null, MinuterieHauteResolution, AccesMinuterie);
            if (poignee.IsInvalid)
            {
                poignee.Dispose();
            }
            else
            {
                _minuterie = new MinuterieWindows(poignee);
            }
        }

        _marge = _minuterie is null ? Stopwatch.Frequency / 2000 : 0;
    }

    /// <summary>Attend <paramref name="duree"/> ; annulée avec <paramref name="annulation"/>.</summary>
    public async Task AttendreAsync(TimeSpan duree, CancellationToken annulation)
    {
        annulation.ThrowIfCancellationRequested();
        if (duree <= TimeSpan.Zero)
        {
            return;
        }

        var fin = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_verrou)
        {
            ObjectDisposedException.ThrowIf(_dispose, this);
            _attente?.TrySetCanceled();
            _attente = fin;
            _echeance = Stopwatch.GetTimestamp() + (long)(duree.TotalSeconds * Stopwatch.Frequency);
            if (_fil is null)
            {
                _fil = new Thread(Boucle) { IsBackground = true, Name = "Attente précise" };
                _fil.Start();
            }
        }

        Reveiller();
        using (annulation.Register(() =>
               {
                   if (fin.TrySetCanceled(annulation))
                   {
                       Reveiller();
                   }
               }))
        {
            await fin.Task.ConfigureAwait(false);
        }
    }

    /// <summary>Fil dédié : dort jusqu'à l'échéance de l'attente en cours, réveillé par une nouvelle ou par l'annulation.</summary>
    private void Boucle()
    {
        while (true)
        {
            TaskCompletionSource? fin;
            long echeance;
            lock (_verrou)
            {
                if (_dispose)
                {
                    return;
                }

                fin = _attente;
                echeance = _echeance;
            }

            if (fin is null || fin.Task.IsCompleted)
            {
                _reveil.WaitOne();
                continue;
            }

            long reste = echeance - Stopwatch.GetTimestamp();
            if (reste <= _marge)
            {
                fin.TrySetResult();
                continue;
            }

            if (_minuterie is { } minuterie)
            {
                // Échéance relative : négative, en unités de 100 ns.
                long relative = -Math.Max(1, reste * 10_000_000 / Stopwatch.Frequency);
                if (SetWaitableTimer(minuterie.SafeWaitHandle, ref relative, 0, IntPtr.Zero, IntPtr.Zero, false))
                {
                    WaitHandle.WaitAny([minuterie, _reveil]);
                    continue;
                }
            }

            _reveil.WaitOne((int)Math.Round(reste * 1000.0 / Stopwatch.Frequency));
        }
    }

    private void Reveiller()
    {
        lock (_verrou)
        {
            if (!_dispose)
            {
                _reveil.Set();
            }
        }
    }

    public void Dispose()
    {
        Thread? fil;
        lock (_verrou)
        {
            if (_dispose)
            {
                return;
            }

            _dispose = true;
            _attente?.TrySetCanceled();
            fil = _fil;
            _reveil.Set();
        }

        fil?.Join();
        _reveil.Dispose();
        _minuterie?.Dispose();
    }

    /// <summary>Poignée de la minuterie Windows, attendue avec l'événement de réveil.</summary>
    private sealed class MinuterieWindows : WaitHandle
    {
        public MinuterieWindows(SafeWaitHandle poignee) => SafeWaitHandle = poignee;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributs, string? nom, uint drapeaux, uint acces);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWaitableTimer(SafeWaitHandle minuterie, ref long echeance, int periode,
        IntPtr routine, IntPtr argument, [MarshalAs(UnmanagedType.Bool)] bool reprendre);
}
