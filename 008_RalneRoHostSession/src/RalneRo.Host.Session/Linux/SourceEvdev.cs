/*
 * Reads up to four local gamepads from Linux evdev nodes and exposes each one by slot index as an
 * XInput-style state. Each opened device gets its own background thread, which polls the
 * descriptor and folds key and absolute-axis events into fields guarded by a lock; Lire takes a
 * snapshot of those fields. Calls to Lire also drive enumeration, at most once a second: lost pads
 * are released first, then new event nodes fill free slots in natural order. Rumble uses the
 * kernel force-feedback interface: an effect is uploaded, then a play event is written.
 */
using System.Text;
using RalneRo.Controller.Core.Session;
using RalneRo.Host.Session.Controle;

namespace RalneRo.Host.Session.Linux;

/// <summary>
/// Jusqu'à 4 manettes locales sur l'hôte Linux : /dev/input/event* (evdev).
/// Lecture non bloquante, énumération relancée pour suivre le branchement.
/// Seuls les périphériques exposant BTN_SOUTH et un emplacement physique sont retenus.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class SourceEvdev : ISourceManettes
{
    private const ushort EvKey = 1;
    private const ushort EvAbs = 3;
    /// <summary>
    /// EV_FF is the event type of the play or stop event written after a rumble effect is uploaded.
    /// </summary>
    private const ushort EvFf = 21;
    /// <summary>
    /// BTN_SOUTH is a button mapping, and its bit in the key capability bitmap also decides whether
    /// a node counts as a gamepad.
    /// </summary>
    private const int BtnSouth = 304;

    private sealed class ManetteEvdev : IDisposable
    {
        /// <summary>
        /// The descriptor belongs to this instance and is closed only in Dispose, after the reader
        /// thread is joined or the wait times out.
        /// </summary>
        private readonly int _fd;
        private readonly Thread _fil;
        /// <summary>
        /// This lock guards every state field below and is shared by the reader thread (Appliquer)
        /// and by callers (Lire).
        /// </summary>
        private readonly object _etat = new();

        /// <summary>
        /// These button bits already use the XInput layout; D-pad bits derived from the hat axes
        /// are added at read time and not stored here.
        /// </summary>
        private ushort _boutons;
        private byte _lt;
        private byte _rt;
        private short _lx;
        private short _ly;
        private short _rx;
        private short _ry;
        private int _hatX;
        private int _hatY;

        /// <summary>
        /// The field is volatile so that the reader thread sees the flag Dispose sets; the 200 ms
        /// poll timeout limits how long that takes.
        /// </summary>
        private volatile bool _ferme;
        /// <summary>
        /// Stores the minimum and maximum for absolute axis codes 0 to 63, read at construction. A
        /// failed query leaves (0, 0), and then Stick returns the centre and Gachette returns 0.
        /// </summary>
        private readonly (int Min, int Max)[] _plages = new (int, int)[64];
        /// <summary>
        /// Holds the kernel effect id. A value of -1 makes the first EVIOCSFF allocate a new
        /// effect; later uploads update that same effect.
        /// </summary>
        private short _effet = -1;

        private unsafe ManetteEvdev(int fd, string chemin, string nom)
        {
            this._fd = fd;
            Chemin = chemin;
            Description = $"evdev « {nom} » ({chemin})";
            // The struct input_absinfo returned by EVIOCGABS is six ints, where index 1 is the
            // minimum and index 2 the maximum.
            int* plage = stackalloc int[6];
            for (int axe = 0; axe < _plages.Length; axe++)
                _plages[axe] = Natif.Ioctl(fd, Evioc(2, 64 + axe, 24), plage) >= 0
                    ? (plage[1], plage[2]) : (0, 0);
            // The reader thread starts only after _plages is filled, because Appliquer reads those
            // ranges.
            _fil = new Thread(Boucle) { IsBackground = true, Name = "RalneRo manette locale " + chemin };
            _fil.Start();
        }

        public string Chemin { get; }
        public string Description { get; }
        public bool Perdue { get; private set; }

        public static unsafe ManetteEvdev? Ouvrir(string chemin)
        {
            // Read-write access is needed to write force-feedback events, and non-blocking mode
            // lets the reader drain events until a read returns nothing.
            int fd = Natif.Ouvrir(chemin, Natif.ORdwr | Natif.ONonbloc); // O_RDWR | O_NONBLOCK
            if (fd < 0) return null;
            byte* type = stackalloc byte[96];
            byte* nom = stackalloc byte[128];
            byte* phys = stackalloc byte[128];
            new Span<byte>(phys, 128).Clear();
            // EVIOCGBIT for key events reads a 96-byte bitmap covering codes 0 to 767; BTN_SOUTH
            // (304) is byte 38, bit 0.
            bool gamepad = Natif.Ioctl(fd, Evioc(2, 0x21, 96), type) >= 0 && (type[BtnSouth / 8] & (1 << (BtnSouth % 8))) != 0;
            // The phys buffer was zeroed beforehand, so an empty location string shows up as a
            // zero first byte; such nodes are rejected and their descriptor is closed.
            bool sansPhys = Natif.Ioctl(fd, Evioc(2, 0x07, 128), phys) < 0 || *phys == 0;
            if (!gamepad || sansPhys)
            {
                Natif.Fermer(fd);
                return null;
            }
            int taille = Natif.Ioctl(fd, Evioc(2, 0x06, 128), nom);
            // A failed or empty EVIOCGNAME falls back to a generic label, and trailing NUL bytes
            // are trimmed.
            string libelle = taille > 0 ? Encoding.UTF8.GetString(nom, taille).TrimEnd('\0') : "manette";
            return new ManetteEvdev(fd, chemin, libelle);
        }

        /// <summary>
        /// Builds an ioctl number the way the kernel _IOC macro does, with direction in the top two
        /// bits (1 = write, 2 = read), size from bit 16, type 'E' in bits 8 to 15 and the number in
        /// the low byte. For example, Evioc(2, 0x06, 128) gives 0x80804506.
        /// </summary>
        private static nuint Evioc(uint sens, int numero, int taille) =>
            (nuint)((sens << 30) | ((uint)taille << 16) | ('E' << 8) | numero);

        public EtatXInput Lire()
        {
            lock (_etat)
            {
                // A negative hat Y sets up (1), a positive one sets down (2), and X sets left (4)
                // or right (8). These bits are ORed with the D-pad button bits, so pads that
                // report either form give the same result.
                ushort dpad = (ushort)((_hatY < 0 ? 1 : 0) | (_hatY > 0 ? 2 : 0)
                                     | (_hatX < 0 ? 4 : 0) | (_hatX > 0 ? 8 : 0));
                return new EtatXInput((ushort)(_boutons | dpad), _lt, _rt, _lx, _ly, _rx, _ry);
            }
        }

        /// <summary>
        /// Sends EVIOCSFF with a zeroed struct ff_effect of type FF_RUMBLE, where gauche is the
        /// strong magnitude at offset 0x10 and droit the weak magnitude at 0x12. It then writes a
        /// 24-byte input_event that plays the effect, or stops it when both magnitudes are zero.
        /// </summary>
        public unsafe bool Vibrer(ushort gauche, ushort droit)
        {
            byte* p = stackalloc byte[48];
            new Span<byte>(p, 48).Clear();
            *(short*)p = 0x50;                 // FF_RUMBLE
            *(short*)(p + 2) = _effet;
            *(ushort*)(p + 0x10) = gauche;
            *(ushort*)(p + 0x12) = droit;
            // If the upload fails, the method returns false and _effet keeps its old value.
            if (Natif.Ioctl(_fd, Evioc(1, 0x80, 48), p) < 0) return false; // EVIOCSFF
            // The kernel writes the assigned id back into the struct, and that id is kept for
            // later updates and for the play event.
            _effet = *(short*)(p + 2);
            byte* declenchement = stackalloc byte[24];
            new Span<byte>(declenchement, 24).Clear();
            *(short*)(declenchement + 16) = (short)EvFf;
            *(ushort*)(declenchement + 18) = (ushort)_effet;
            *(int*)(declenchement + 20) = (gauche | droit) == 0 ? 0 : 1;
            // The call succeeds only when the whole 24-byte event is written.
            return Natif.Ecrire(_fd, declenchement, 24) == 24;
        }

        private unsafe void Boucle()
        {
            byte* tampon = stackalloc byte[24];
            Natif.PollFd pollfd = new() { Fd = _fd, Evenements = 1 };      // POLLIN
            while (!_ferme)
            {
                // A poll failure or POLLERR/POLLHUP (8 | 16) marks the pad as lost and ends the
                // thread; Enumerer later disposes it and frees its slot.
                if (Natif.Poll(&pollfd, 1, 200) < 0 || (pollfd.Rendus & 24) != 0) // POLLERR | POLLHUP
                {
                    Perdue = true;
                    return;
                }
                // Drains every queued event and stops at the first read that does not return a
                // full event.
                while (Natif.Lire(_fd, tampon, 24) == 24)
                {
                    // Offsets 16, 18 and 20 hold the type, code and value that follow the 16-byte
                    // timestamp of struct input_event.
                    Appliquer(*(ushort*)(tampon + 16), *(ushort*)(tampon + 18), *(int*)(tampon + 20));
                }
            }
        }

        private void Appliquer(ushort type, ushort code, int valeur)
        {
            // Each event is applied under the lock, so Lire never sees a field half-written. SYN
            // events are ignored, so a snapshot can mix values from consecutive event frames.
            lock (_etat)
            {
                if (type == EvKey)
                {
                    ushort bit = code switch
                    {
                        304 => 0x1000,    // BTN_SOUTH -> A
                        305 => 0x2000,    // BTN_EAST  -> B
                        307 => 0x4000,    // BTN_NORTH -> X
                        308 => 0x8000,    // BTN_WEST  -> Y
                        310 => 0x0100,    // BTN_TL    -> épaule gauche
                        311 => 0x0200,    // BTN_TR    -> épaule droite
                        314 => 0x0020,    // BTN_SELECT -> Retour
                        315 => 0x0010,    // BTN_START -> Start
                        316 => 0x0400,    // BTN_MODE  -> Guide
                        317 => 0x0040,    // BTN_THUMBL -> stick gauche
                        318 => 0x0080,    // BTN_THUMBR -> stick droit
                        544 => 0x0001,    // BTN_DPAD_UP
                        545 => 0x0002,    // BTN_DPAD_DOWN
                        546 => 0x0004,    // BTN_DPAD_LEFT
                        547 => 0x0008,    // BTN_DPAD_RIGHT
                        _ => 0
                    };
                    // BTN_TL2/BTN_TR2 : gâchettes numériques, rendues en pleine course.
                    if (code == 312) _lt = valeur != 0 ? (byte)255 : (byte)0;
                    else if (code == 313) _rt = valeur != 0 ? (byte)255 : (byte)0;
                    else if (bit != 0) _boutons = valeur != 0 ? (ushort)(_boutons | bit) : (ushort)(_boutons & ~bit);
                }
                else if (type == EvAbs && code < _plages.Length)
                {
                    // Codes of 64 and above were excluded above because they have no stored range,
                    // and codes not listed here are ignored.
                    switch (code)
                    {
                        case 0: _lx = Stick(code, valeur, false); break;                    // ABS_X
                        case 1: _ly = Stick(code, valeur, true); break;                     // ABS_Y
                        case 3: _rx = Stick(code, valeur, false); break;                    // ABS_RX
                        case 4: _ry = Stick(code, valeur, true); break;                     // ABS_RY
                        case 2: _lt = Gachette(code, valeur); break;                        // ABS_Z
                        case 5: _rt = Gachette(code, valeur); break;                        // ABS_RZ
                        case 16: _hatX = Math.Sign(valeur); break;                          // ABS_HAT0X
                        case 17: _hatY = Math.Sign(valeur); break;                          // ABS_HAT0Y
                    }
                }
            }
        }

        /// <summary>Normalise au gabarit XInput (X à droite, Y en haut).</summary>
        internal short Stick(int axe, int valeur, bool vertical)
        {
            (int min, int max) = _plages[axe];
            // Maps the axis range onto -32768 to 32767. For a 0–255 axis, 128 gives 128/255 ×
            // 65535 = 32896, minus 32768 = 128, while 0 gives -32768 and 255 gives 32767. A range
            // with no width gives 0.5, which rounds to 0.
            double fraction = max > min ? (double)(valeur - min) / (max - min) : 0.5;
            int brut = (int)Math.Round(fraction * 65535 - 32768);
            // Vertical axes use -brut - 1 so the minimum evdev value becomes the top of the range:
            // -32768 becomes 32767 and 32767 becomes -32768, with no overflow.
            return (short)Math.Clamp(vertical ? -brut - 1 : brut, -32768, 32767);
        }

        private byte Gachette(int axe, int valeur)
        {
            (int min, int max) = _plages[axe];
            if (max <= min) return 0;
            // Integer scaling: for a 0–1023 trigger, 512 × 255 / 1023 truncates to 127.
            return (byte)Math.Clamp((valeur - min) * 255 / (max - min), 0, 255);
        }

        public void Dispose()
        {
            // The flag is set first so the reader leaves its loop. Next, any uploaded effect is
            // stopped, the thread is given up to 500 ms, and only then is the descriptor closed.
            _ferme = true;
            if (_effet >= 0) Vibrer(0, 0);
            _fil.Join(TimeSpan.FromMilliseconds(500));
            Natif.Fermer(_fd);
        }
    }

    private readonly object _verrou = new();
    /// <summary>
    /// A pad's slot index is the number callers pass to Lire, Vibrer and Decrire, and a pad keeps
    /// that slot until it is lost.
    /// </summary>
    private readonly ManetteEvdev?[] _manettes = new ManetteEvdev[4];
    /// <summary>
    /// This starting value lies far in the past, so the first Lire enumerates at once.
    /// </summary>
    private long _derniereEnumeration = -1_000_000;

    public EtatXInput? Lire(int index)
    {
        // Enumerer runs before the lock is taken because it takes _verrou itself.
        Enumerer();
        lock (_verrou)
        {
            // An out-of-range index returns null, just like an empty slot.
            if (index < 0 || index >= _manettes.Length) return null;
            ManetteEvdev? manette = _manettes[index];
            return manette is null ? null : manette.Lire();
        }
    }

    public bool Vibrer(int index, ushort gauche, ushort droit)
    {
        lock (_verrou)
        {
            return index >= 0 && index < _manettes.Length && _manettes[index] is { } manette
                && manette.Vibrer(gauche, droit);
        }
    }

    public string? Decrire(int index)
    {
        lock (_verrou) { return index >= 0 && index < _manettes.Length ? _manettes[index]?.Description : null; }
    }

    public void Dispose()
    {
        lock (_verrou)
        {
            for (int i = 0; i < _manettes.Length; i++)
            {
                _manettes[i]?.Dispose();
                _manettes[i] = null;
            }
        }
    }

    // Les manettes sont branchées/débranchées à chaud : on relit /dev/input toutes
    // les secondes et on libère d'abord les descripteurs dont le périphérique a disparu.
    private void Enumerer()
    {
        long maintenant = Environment.TickCount64;
        if (maintenant - _derniereEnumeration < 1000) return;
        _derniereEnumeration = maintenant;
        string[] chemins;
        try { chemins = Directory.GetFiles("/dev/input", "event*"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        lock (_verrou)
        {
            // Lost pads are released before the scan so that their slots can be refilled in the
            // same pass.
            for (int i = 0; i < _manettes.Length; i++)
            {
                ManetteEvdev? manette = _manettes[i];
                if (manette is not null && manette.Perdue)
                {
                    manette.Dispose();
                    _manettes[i] = null;
                }
            }
            // event2 avant event10 : la numérotation logique suit l'ordre réel.
            foreach (string chemin in chemins.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal))
            {
                // Nodes that are already open are skipped, so existing pads keep their slots.
                if (_manettes.Any(m => m?.Chemin == chemin)) continue;
                int libre = Array.IndexOf(_manettes, null);
                // Once all four slots are taken, the scan stops.
                if (libre < 0) return;
                // Ouvrir runs while _verrou is held, so Lire and Vibrer wait until it finishes. A
                // null result leaves the slot free for the next path.
                ManetteEvdev? manette = ManetteEvdev.Ouvrir(chemin);
                if (manette is not null) _manettes[libre] = manette;
            }
        }
    }
}
