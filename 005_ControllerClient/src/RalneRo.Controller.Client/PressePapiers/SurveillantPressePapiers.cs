using System;
using System.Collections.Generic;
using System.Threading;

namespace RalneRo.Controller.Client.PressePapiers;

/// <summary>
/// Presse-papiers local : relève les copies de l'opérateur — lues dès le changement de
/// séquence — et dépose à la demande du texte, des fichiers, des images ou un rendu
/// différé. Les séquences écrites par nous-mêmes ne sont pas relayées en retour.
/// </summary>
public sealed class SurveillantPressePapiers : IDepotPressePapiers, IDepotDiffere, IDepotImages, IDisposable
{
    private readonly IPressePapiersLocal _local;
    private readonly Timer _minuteur;
    private readonly object _verrou = new();
    /// <summary>
    /// Holds the sequences produced by our own writes. Each is removed the first time polling sees
    /// it, so it is skipped once.
    /// </summary>
    private readonly HashSet<uint> _sequencesPropres = new();
    private uint _derniere;
    /// <summary>
    /// This is a counter rather than a flag because several deposits may run at once; polling
    /// resumes only when all have finished.
    /// </summary>
    private int _ecrituresEnCours;
    // Compteur d'échecs de lecture consécutifs avant de concéder (voir
    // InterrogerCore). Remis à zéro au premier succès.
    private int _essaisLecture;
    // Une interrogation à la fois — le minuteur de thread-pool peut tirer
    // pendant qu'un `Interroger` lent tourne encore.
    private int _interrogationEnCours;
    private bool _dispose;

    /// <summary>
    /// Nombre maximal d'essais (soit environ quatre secondes au pas de 400 ms) accordés à
    /// une séquence neuve avant de la concéder. Sans cette bonne foi bornée, un
    /// presse-papiers encore tenu par un concurrent durant tout le premier essai rendrait
    /// l'écoute muette à jamais — aucune nouvelle copie ne serait plus jamais signalée.
    /// </summary>
    public const int EssaisLectureMax = 10;

    /// <summary>Levé à chaque nouvelle copie de l'opérateur.</summary>
    public event Action<ContenuPressePapiers>? Copie;

    /// <summary>Échec de lecture, d'écriture ou de partage.</summary>
    public event Action<string>? Echec;

    /// <summary>Lit la séquence locale toutes les <paramref name="periode"/>.</summary>
    /// <param name="local">Capteur-poseur local.</param>
    /// <param name="periode">Pas d'interrogation.</param>
    public SurveillantPressePapiers(IPressePapiersLocal local, TimeSpan periode)
    {
        _local = local;
        // The content present at construction counts as already seen and is never relayed.
        _derniere = local.Sequence;
        // Notre propre rendu différé fait avancer la séquence ; sans le noter,
        // l'écoute la lirait comme une copie de l'opérateur — boucle immédiate.
        if (local is IPressePapiersDiffere differe)
        {
            differe.Rendu += NoterSequencePropre;
        }

        // The timer starts last, once every field is set. Its callback runs on the thread pool.
        _minuteur = new Timer(_ => Interroger(), null, periode, periode);
    }

    /// <summary>Confirmation d'une séquence écrite par nous-mêmes.</summary>
    private void NoterSequencePropre(uint sequence)
    {
        lock (_verrou)
        {
            _sequencesPropres.Add(sequence);
        }
    }

    /// <summary>Dépose du texte brut.</summary>
    public void DeposerTexte(string texte) =>
        Deposer(() => _local.EcrireTexte(texte));

    /// <summary>Dépose une liste de fichiers.</summary>
    public void DeposerFichiers(IReadOnlyList<string> chemins) =>
        Deposer(() => _local.EcrireFichiers(chemins));

    /// <inheritdoc />
    public bool ImagesDisponibles => _local is IPressePapiersImages;

    /// <inheritdoc />
    public void DeposerImage(byte[] png)
    {
        if (_local is IPressePapiersImages images)
        {
            Deposer(() => images.EcrireImage(png));
        }
    }

    /// <inheritdoc />
    public bool DiffereDisponible => _local is IPressePapiersDiffere;

    /// <inheritdoc />
    public bool ProposerFichiers(object proprietaire, Func<IReadOnlyList<string>> fournir) =>
        _local is IPressePapiersDiffere differe &&
        Deposer(() => differe.EcrireFichiersDifferes(proprietaire, fournir));

    /// <inheritdoc />
    public bool ProposerTexte(object proprietaire, Func<string?> fournir) =>
        _local is IPressePapiersDiffere differe &&
        Deposer(() => differe.EcrireTexteDiffere(proprietaire, fournir));

    /// <inheritdoc />
    public void RetirerFichiers(object proprietaire)
    {
        if (_local is IPressePapiersDiffere differe)
        {
            Deposer(() => differe.RetirerFichiersDifferes(proprietaire));
        }
    }

    /// <summary>
    /// Note la séquence écrite ; signale l'échec au bout de trois essais.
    /// Pendant l'écriture, l'écoute suspend ses relevés.
    /// </summary>
    private bool Deposer(Func<uint> ecrire)
    {
        lock (_verrou)
        {
            // Raised before writing and lowered only after the sequence is recorded, so no poll
            // can see our write before it is marked as ours.
            _ecrituresEnCours++;
        }

        try
        {
            // Three attempts, 100 ms apart. The first two failures are swallowed; the third raises
            // Echec and returns false.
            for (var essai = 1; ; essai++)
            {
                try
                {
                    var sequence = ecrire();
                    lock (_verrou)
                    {
                        _sequencesPropres.Add(sequence);
                    }

                    return true;
                }
                catch (Exception) when (essai < 3)
                {
                    Thread.Sleep(100);
                }
                catch (Exception exc)
                {
                    Echec?.Invoke("écriture du presse-papiers local impossible : " + exc.Message);
                    return false;
                }
            }
        }
        finally
        {
            lock (_verrou)
            {
                _ecrituresEnCours--;
            }
        }
    }

    /// <summary>
    /// Un pas d'interrogation : une seule active à la fois — les pas concurrents
    /// rendent la main sans lire, l'interrogation déjà en cours suffit.
    /// </summary>
    internal void Interroger()
    {
        // A tick that finds a poll already running returns at once. The change is picked up on a
        // later tick.
        if (Interlocked.Exchange(ref _interrogationEnCours, 1) == 1)
        {
            return;
        }

        try
        {
            InterrogerCore();
        }
        finally
        {
            Volatile.Write(ref _interrogationEnCours, 0);
        }
    }

    /// <summary>
    /// <see cref="Copie"/> est invoqué <b>hors du verrou</b>, le même que celui des
    /// dépôts : l'abonné peut toucher le presse-papiers local, et le retenir ouvrirait
    /// la porte à un interblocage avec un dépôt attendant ce verrou pour noter sa
    /// séquence. Le garde contre l'empilement repose sur <see cref="_derniere"/>,
    /// mis à jour sous le verrou avant le relais.
    /// </summary>
    private void InterrogerCore()
    {
        uint sequence, sequenceVue;

        lock (_verrou)
        {
            // Returning without touching _derniere leaves the change for a later tick. By then the
            // write's sequence is already in _sequencesPropres.
            if (_dispose || _ecrituresEnCours > 0)
            {
                return; // Fermé ou dépôt en cours — l'écriture enregistre sa séquence.
            }

            sequence = _local.Sequence;
            if (sequence == _derniere)
            {
                return; // Rien de neuf au presse-papiers.
            }

            sequenceVue = _derniere;
            // _derniere moves forward before the read so the next tick does not read the same
            // sequence again. A failed read puts it back below.
            _derniere = sequence;
            if (_sequencesPropres.Remove(sequence))
            {
                _essaisLecture = 0;
                return; // Notre propre copie : pas de relais en retour.
            }

            // Reached only on a foreign sequence. Above 64 pending entries, our older writes are
            // treated as overtaken and forgotten.
            if (_sequencesPropres.Count > 64)
            {
                _sequencesPropres.Clear(); // Anciennes séquences jamais relues : plus rien ne les confirmera.
            }
        }

        ContenuPressePapiers? neuf;
        try
        {
            neuf = _local.Lire();
        }
        catch (Exception exc)
        {
            // Un presse-papiers encore tenu par un concurrent laisse la séquence
            // déjà passée par `_derniere` ; sans reprise, l'écoute est muette à jamais.
            // Quelques essais accordés puis concession, pour ne pas relire sans fin.
            lock (_verrou)
            {
                // With the default 400 ms step, ten failures span about four seconds. The tenth
                // raises Echec and leaves the sequence marked as seen.
                if (++_essaisLecture < EssaisLectureMax && _derniere == sequence)
                {
                    _derniere = sequenceVue;
                    return; // Nouvel essai au prochain pas, sur la même séquence.
                }

                _essaisLecture = 0;
            }

            Echec?.Invoke("lecture du presse-papiers local impossible : " + exc.Message);
            return;
        }

        lock (_verrou)
        {
            _essaisLecture = 0;
        }

        // A null read still consumes the sequence, so it is not read again.
        if (neuf is null)
        {
            return; // Rien à relayer.
        }

        try
        {
            Copie?.Invoke(neuf);
        }
        catch (Exception exc)
        {
            // L'abonné relaie sur le réseau — une exception ne doit pas remonter
            // au thread du minuteur.
            Echec?.Invoke("partage de la copie impossible : " + exc.Message);
        }
    }

    /// <summary>Arrêt de l'écoute et libération du presse-papiers local s'il est jetable.</summary>
    public void Dispose()
    {
        lock (_verrou)
        {
            _dispose = true;
        }

        // _dispose is set first, so any tick reaching its check after this point returns without
        // reading.
        _minuteur.Dispose();
        (_local as IDisposable)?.Dispose();
    }

    /// <summary>Écoute du presse-papiers système, créée au premier accès ; nulle sans presse-papiers local.</summary>
    public static SurveillantPressePapiers? Systeme => SystemeParDefaut.Value;

    /// <summary>
    /// Lazy's default mode builds the instance once, even under concurrent first access. A null
    /// result is cached too, so a machine without a local clipboard is never retried.
    /// </summary>
    private static readonly Lazy<SurveillantPressePapiers?> SystemeParDefaut = new(CreerSysteme);

    private static SurveillantPressePapiers? CreerSysteme()
    {
        var local = PlateformeControleur.FabriquePressePapiers();
        return local is null
            ? null
            : // Interrogation toutes les 400 ms.
            new SurveillantPressePapiers(local, TimeSpan.FromMilliseconds(400));
    }
}
