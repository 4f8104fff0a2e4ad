namespace RalneRo.Transport.Internes;

/// <summary>Seau à jetons du lissage du débit d'émission.</summary>
internal sealed class SeauAJetons
{
    /// <summary>Horizon visé, en microsecondes, pour écouler les octets en attente.</summary>
    public const long DelaiFileMicro = 8000;

    /// <summary>Plafond du rattrapage, en multiple du débit de régime.</summary>
    public const int FacteurRattrapageMax = 3;

    private long _debit;
    private long _debitCourant;
    /// <summary>
    /// -1 means never refilled, so the first Recharger only records the time and adds no tokens.
    /// </summary>
    private long _dernier = -1;
    /// <summary>
    /// Tokens may go negative because Consommer takes a whole segment; the debt is repaid as time
    /// passes.
    /// </summary>
    private double _jetons;

    /// <summary>Attente programmée minimale du seau, en microsecondes.</summary>
    public const long AttenteMinMicro = 1000;

    /// <summary>Débit de régime en octets par seconde&#160;; 0&#160;: sans lissage.</summary>
    public long Debit
    {
        get => _debit;
        set
        {
            _debit = Math.Max(0, value);
            _debitCourant = _debit;
            // Capacite already uses the new rate, so a lower rate also trims any surplus tokens.
            _jetons = Math.Min(_jetons, Capacite);
        }
    }

    /// <summary>Débit effectivement appliqué, recalculé à chaque demande d'émission.</summary>
    public long DebitCourant => _debitCourant;

    /// <summary>
    /// Twenty milliseconds of the current rate, never below 4 800 bytes; for example, 1 000 000 B/s
    /// gives 20 000 bytes.
    /// </summary>
    private double Capacite => Math.Max((double)_debitCourant * 0.02, 4_800);

    /// <summary>Débit nécessaire pour écouler les octets en attente en <paramref name="resteMicro"/>, borné entre le régime et trois fois le régime.</summary>
    public long DebitPour(long octetsEnAttente, long resteMicro = DelaiFileMicro)
    {
        if (_debit <= 0)
        {
            return 0;
        }

        // For example, 16 000 bytes pending over 8 000 µs needs 2 000 000 B/s. The horizon is
        // floored at 1 000 µs so that a tiny or negative remaining time cannot inflate the rate.
        long dynamique = octetsEnAttente <= 0
            ? 0
            : (long)((double)octetsEnAttente * 1_000_000 / Math.Max(AttenteMinMicro, resteMicro));
        return Math.Clamp(dynamique, _debit, _debit * FacteurRattrapageMax);
    }

    /// <summary>Autorise l'émission immédiate&#160;; sinon renseigne le délai avant une nouvelle tentative.</summary>
    public bool PeutEnvoyer(long maintenant, out long attenteMicro)
        => PeutEnvoyer(maintenant, 0, DelaiFileMicro, out attenteMicro);

    /// <summary>Autorise l'émission en adaptant le débit aux octets encore en attente&#160;; sinon renseigne le délai avant une nouvelle tentative.</summary>
    public bool PeutEnvoyer(
        long maintenant, long octetsEnAttente, long resteMicro, out long attenteMicro)
    {
        attenteMicro = 0;
        if (_debit <= 0)
        {
            return true;
        }

        Recharger(maintenant);
        // The refill just done credits elapsed time at the previous rate; only then does the rate
        // switch.
        _debitCourant = DebitPour(octetsEnAttente, resteMicro);
        if (_jetons >= 0)
        {
            return true;
        }

        // The wait is the time to repay the debt. For example, -2 000 tokens at 1 000 000 B/s
        // gives 2 000 µs. Here _debitCourant is at least _debit, which is above 0.
        attenteMicro = Math.Max(AttenteMinMicro, (long)(-_jetons * 1_000_000 / _debitCourant));
        return false;
    }

    /// <summary>Consomme les jetons correspondant à un segment émis.</summary>
    public void Consommer(int octets, long maintenant)
    {
        if (_debit <= 0)
        {
            return;
        }

        Recharger(maintenant);
        _jetons -= octets;
    }

    private void Recharger(long maintenant)
    {
        // A timestamp that is equal or earlier adds no tokens, but it still becomes the reference.
        if (_dernier >= 0 && maintenant > _dernier)
        {
            _jetons = Math.Min(Capacite, _jetons + (maintenant - _dernier) * (_debitCourant / 1_000_000.0));
        }

        _dernier = maintenant;
    }
}
