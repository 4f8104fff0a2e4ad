namespace RalneRo.Controller.Core.Session;

/// <summary>Le tampon de la gigue audio : ce qui sépare le réseau de la carte son.
///
/// Les trames arrivent en rafale irrégulière et dans le désordre ; la carte son en
/// prend une à intervalles réguliers, sans jamais attendre. La cible de réserve monte
/// après une sous-alimentation rapprochée et redescend après un long calme.</summary>
public sealed class TamponAntiGigue
{
    /// <summary>5 ms à 48 kHz : la longueur maximale des fondus.</summary>
    public const int ImagesFondu = 240;

    /// <summary>Une trame arrivée dans ce délai après une sous-alimentation relève la cible.</summary>
    public const long DelaiGigueMs = 400;

    /// <summary>Tirages sans gigue avant la descente de la cible d'une trame.</summary>
    public const int TramesAvantDescente = 500;

    /// <summary>Tirages d'une fenêtre, après laquelle on rogne l'excédent minimal
    /// observé au-dessus de la cible.</summary>
    public const int TramesFenetreExces = 100;

    private readonly object _verrou = new();
    private readonly LinkedList<(uint Seq, float[] Echantillons)> _trames = new();
    private readonly Func<long> _horlogeMs;
    private readonly int _canaux;
    private readonly int _imagesFondu;
    private readonly int _cibleMin;
    private readonly int _marge;
    private readonly float[] _derniere;
    private uint? _derniereJouee;
    private bool _amorce = true;
    private bool _aJoue;
    private bool _masquee;
    private bool _monteeDouce;
    private float[]? _suiteAttendue;
    private long? _sousAlimentationMs;
    private int _tramesSansGigue;
    private int _minFenetre = int.MaxValue;
    private int _tiragesFenetre;

    public TamponAntiGigue(int floatsParTrame = 1920, int cibleTrames = 3, int maxTrames = 5,
        int cibleMaxTrames = 0, int canaux = 2, Func<long>? horlogeMs = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(floatsParTrame, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cibleTrames, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxTrames, cibleTrames);
        ArgumentOutOfRangeException.ThrowIfLessThan(canaux, 1);
        FloatsParTrame = floatsParTrame;
        CibleTrames = cibleTrames;
        MaxTrames = maxTrames;
        CibleMaxTrames = Math.Max(cibleTrames, cibleMaxTrames);
        _cibleMin = cibleTrames;
        _marge = maxTrames - cibleTrames;
        _canaux = canaux;
        // With the defaults, 1920 floats over 2 channels gives 960 images, and a quarter of that
        // is 240 images. Shorter frames get proportionally shorter fades.
        _imagesFondu = Math.Min(ImagesFondu, floatsParTrame / canaux / 4);
        _horlogeMs = horlogeMs ?? (() => Environment.TickCount64);
        _derniere = new float[floatsParTrame];
    }

    public int FloatsParTrame { get; }

    public int CibleTrames { get; private set; }

    public int MaxTrames { get; private set; }

    public int CibleMaxTrames { get; }

    public int Reserve
    {
        get
        {
            lock (_verrou) return _trames.Count;
        }
    }

    public long JeteesTardives { get; private set; }

    public long JeteesSurplus { get; private set; }

    public long SousAlimentations { get; private set; }

    public long Jouees { get; private set; }

    /// <summary>Range une trame reçue à sa place, selon son numéro de séquence.</summary>
    public void Deposer(uint seq, float[] echantillons)
    {
        ArgumentNullException.ThrowIfNull(echantillons);
        lock (_verrou)
        {
            if (_sousAlimentationMs is { } sousMs)
            {
                _sousAlimentationMs = null;
                // Only a frame arriving soon after an underrun counts as jitter. A late, isolated
                // gap leaves the target alone.
                if (_horlogeMs() - sousMs <= DelaiGigueMs) { AjusterCible(CibleTrames + 1); _tramesSansGigue = 0; }
            }
            // Anything at or before the last played frame can no longer be placed, including
            // frames skipped by trimming.
            if (_derniereJouee is { } dernier && !EstApres(seq, dernier))
            {
                JeteesTardives++;
                return;
            }
            // On part de la fin : la trame qui arrive la dernière est presque
            // toujours la plus récente.
            var noeud = _trames.Last;
            while (noeud is not null && EstApres(noeud.Value.Seq, seq)) noeud = noeud.Previous;
            if (noeud is not null && noeud.Value.Seq == seq)
            {
                JeteesTardives++; // doublon
                return;
            }
            if (noeud is null) _trames.AddFirst((seq, echantillons));
            else _trames.AddAfter(noeud, (seq, echantillons));
            // Overflow trims down to the target, not to the max, so the buffer does not sit at the
            // edge and trim on every frame.
            if (_trames.Count > MaxTrames) RognerVersCible();
        }
    }

    private void RognerVersCible() => Rogner(CibleTrames);

    private void Rogner(int garder)
    {
        var premiere = true;
        while (_trames.Count > garder)
        {
            var (seq, echantillons) = _trames.First!.Value;
            // Only the first dropped frame is kept, because it was the true continuation of what
            // was last played. The next pull crossfades from it so the skip does not click.
            if (premiere && !_amorce && _aJoue) _suiteAttendue = echantillons;
            premiere = false;
            _derniereJouee = seq;
            _trames.RemoveFirst();
            JeteesSurplus++;
        }
    }

    public bool Tirer(Span<float> destination)
    {
        lock (_verrou)
        {
            if (_amorce)
            {
                // Playback waits until the target reserve is built, and the priming starts again
                // after every underrun.
                if (_trames.Count < CibleTrames) { Silence(destination); return false; }
                _amorce = false;
            }
            if (_trames.Count == 0)
            {
                _amorce = true;
                SousAlimentations++;
                _sousAlimentationMs = _horlogeMs();
                OublierFenetre();
                Silence(destination);
                return false;
            }
            // Taken before removal, so the minimum counts the frame about to be played.
            _minFenetre = Math.Min(_minFenetre, _trames.Count);
            var (seq, echantillons) = _trames.First!.Value;
            _trames.RemoveFirst();
            _derniereJouee = seq;
            Jouees++;
            var n = Math.Min(echantillons.Length, destination.Length);
            echantillons.AsSpan(0, n).CopyTo(destination);
            destination[n..].Clear();
            if (_suiteAttendue is { } suite)
            {
                FonduEnchaine(suite, destination);
                _suiteAttendue = null;
            }
            else if (_monteeDouce)
            {
                MonteeDouce(destination);
            }
            _monteeDouce = false;
            _masquee = false;
            _aJoue = true;
            var derniere = Math.Min(destination.Length, _derniere.Length);
            // Kept so that a later missed pull can fade out from this frame. If the destination is
            // shorter, the rest of the copy is zeroed.
            destination[..derniere].CopyTo(_derniere);
            _derniere.AsSpan(derniere).Clear();
            // When the target can still go down, only every 500th calm pull lowers it. The other
            // pulls fall through to the excess window.
            if (CibleTrames > _cibleMin && ++_tramesSansGigue >= TramesAvantDescente)
            {
                AjusterCible(CibleTrames - 1);
                RognerVersCible();
                _tramesSansGigue = 0;
                OublierFenetre();
            }
            else if (++_tiragesFenetre >= TramesFenetreExces)
            {
                // With a target of 3 and a smallest reserve of 5 seen over the window, 2 frames
                // are always spare. The 2 oldest are dropped to cut latency.
                var exces = _minFenetre - CibleTrames;
                if (exces > 0) Rogner(_trames.Count - exces);
                OublierFenetre();
            }
            return true;
        }
    }

    public void Vider()
    {
        lock (_verrou)
        {
            _trames.Clear();
            _derniereJouee = null;
            _amorce = true;
            _aJoue = false;
            _masquee = false;
            _monteeDouce = false;
            _suiteAttendue = null;
            _sousAlimentationMs = null;
            OublierFenetre();
        }
    }

    private void OublierFenetre() { _minFenetre = int.MaxValue; _tiragesFenetre = 0; }

    private void AjusterCible(int cible)
    {
        // The max follows the target with the constructor's margin. Defaults 3/5 give a margin of
        // 2, so a target of 4 means a max of 6.
        CibleTrames = Math.Clamp(cible, _cibleMin, CibleMaxTrames);
        MaxTrames = CibleTrames + _marge;
    }

    /// <summary>Le silence d'un tirage raté, et son début de masquage.
    ///
    /// On descend linéairement de la dernière trame jouée, lue à rebours, jusqu'à zéro ;
    /// la trame suivante remontera ensuite en douceur.</summary>
    private void Silence(Span<float> destination)
    {
        destination.Clear();
        // The fade-out runs once per gap and only after something was played. The following silent
        // pulls stay fully silent.
        if (!_aJoue || _masquee) return;
        _masquee = true;
        _monteeDouce = true;
        var imagesDerniere = _derniere.Length / _canaux;
        var images = Math.Min(Math.Min(imagesDerniere, destination.Length / _canaux), _imagesFondu * 4);
        // At a single image, images-1 would divide by zero.
        if (images <= 1) return;   // silence brusque
        // i/(n-1) et non (i+1)/n : terminer au facteur zéro.
        for (var i = 0; i < images; i++)
        {
            var att = 1f - (float)i / (images - 1);
            // The last played frame is read backwards, so the first output image repeats the final
            // sample and the waveform has no jump.
            var x0 = (imagesDerniere - 1 - i) * _canaux;
            for (var c = 0; c < _canaux; c++)
                destination[i * _canaux + c] = _derniere[x0 + c] * att;
        }
    }

    /// <summary>La remontée linéaire, sur la durée du fondu, après un silence masqué.</summary>
    private void MonteeDouce(Span<float> destination)
    {
        var images = Math.Min(_imagesFondu, destination.Length / _canaux);
        for (var i = 0; i < images; i++)
        {
            // The factor runs from 0 up to just below 1, and images past the fade are left
            // untouched.
            var att = (float)i / images;
            for (var c = 0; c < _canaux; c++) destination[i * _canaux + c] *= att;
        }
    }

    /// <summary>Le fondu enchaîné de la suite attendue vers la trame jouée, même courbe,
    /// le même index d'instant pour les deux.</summary>
    private void FonduEnchaine(float[] suite, Span<float> destination)
    {
        var images = Math.Min(_imagesFondu, Math.Min(suite.Length, destination.Length) / _canaux);
        for (var i = 0; i < images; i++)
        {
            var s = (float)i / images;
            for (var c = 0; c < _canaux; c++)
            {
                var x = i * _canaux + c;
                destination[x] = suite[x] * (1f - s) + destination[x] * s;
            }
        }
    }

    /// <summary>
    /// Compares in wrapping order, valid while the two numbers are less than 2^31 apart. With a=1
    /// and b=0xFFFFFFFF, a-b is 2, so a counts as after b.
    /// </summary>
    private static bool EstApres(uint a, uint b) => (int)(a - b) > 0;
}
