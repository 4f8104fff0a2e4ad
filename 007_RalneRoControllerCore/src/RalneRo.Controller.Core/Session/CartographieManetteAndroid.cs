using System;
using System.Collections.Generic;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>
/// Cartographie d'une manette Android vers la manette XInput envoyée à l'hôte.
/// Boutons, gâchettes et axes sont réunis en un seul état qui fait autorité.
/// </summary>
public sealed class CartographieManetteAndroid
{
    /// <summary>Zone inactive autour de la position de repos, en fraction de la course.</summary>
    public const float ZoneRepos = 0.015f;

    /// <summary>
    /// Durée de maintien de Start au-delà de laquelle le bit Start est relâché (échappatoire).
    /// </summary>
    public const long DureeEchappatoireMs = 700;

    /// <summary>
    /// Full-travel trigger value sent when L2/R2 arrive as digital key presses rather than as an
    /// axis.
    /// </summary>
    public const byte GachetteAppuyee = 255;

    // Constantes android.view.KeyEvent.KEYCODE_*
    public const int CodeDpadHaut = 19;
    public const int CodeDpadBas = 20;
    public const int CodeDpadGauche = 21;
    public const int CodeDpadDroite = 22;
    public const int CodeDpadCentre = 23;
    public const int CodeButtonA = 96;
    public const int CodeButtonB = 97;
    public const int CodeButtonX = 99;
    public const int CodeButtonY = 100;
    public const int CodeButtonL1 = 102;
    public const int CodeButtonR1 = 103;
    public const int CodeButtonL2 = 104;
    public const int CodeButtonR2 = 105;
    public const int CodeButtonThumbl = 106;
    public const int CodeButtonThumbr = 107;
    public const int CodeButtonStart = 108;
    public const int CodeButtonSelect = 109;
    public const int CodeButtonMode = 110;
    public const int CodeGuide = 172;
    public const int CodeDpadHautGauche = 268;
    public const int CodeDpadBasGauche = 269;
    public const int CodeDpadHautDroit = 270;
    public const int CodeDpadBasDroit = 271;
    public const int CodeNavigationHaut = 280;
    public const int CodeNavigationBas = 281;
    public const int CodeNavigationGauche = 282;
    public const int CodeNavigationDroite = 283;

    // Constantes android.view.MotionEvent.AXIS_*
    public const int CodeAxeX = 0;
    public const int CodeAxeY = 1;
    public const int CodeAxeZ = 11;
    public const int CodeAxeRz = 14;
    public const int CodeAxeHatX = 15;
    public const int CodeAxeHatY = 16;
    public const int CodeAxeLTrigger = 17;
    public const int CodeAxeRTrigger = 18;
    public const int CodeAxeGas = 22;
    public const int CodeAxeBrake = 23;

    /// <summary>
    /// Where a keyCode lands: bits of the button mask, one of the two digital trigger bytes, or
    /// Start, which also drives the hold timer.
    /// </summary>
    enum Cible { Bits, GachetteGauche, GachetteDroite, Start }

    /// <summary>
    /// Bits matters only for the Bits and Start targets; trigger entries carry 0.
    /// </summary>
    readonly record struct Entree(Cible Cible, BoutonManette Bits);

    /// <summary>
    /// Each instance has its own table, so the Definir* calls never change another instance's
    /// mapping.
    /// </summary>
    readonly Dictionary<int, Entree> _Entrees = TableParDefaut();

    /// <summary>
    /// Digital trigger bytes stay apart from the analog values; Etat merges the two with Math.Max,
    /// so either source can press the trigger.
    /// </summary>
    BoutonManette _Bits;
    byte _GachetteGaucheBouton;
    byte _GachetteDroiteBouton;

    /// <summary>
    /// Raw values in the device's own units, indexed by (int)AxeManette, so every axis value must
    /// stay within 0..7. Mins and Maxs hold the matching range, and both entries at 0f rest at
    /// their minimum.
    /// </summary>
    readonly float[] _Valeurs = new float[8];
    readonly float[] _Mins = { -1f, -1f, -1f, -1f, 0f, 0f, -1f, -1f };
    readonly float[] _Maxs = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };

    bool _Vu;
    /// <summary>
    /// -1 means Start is not held; any other value is the time of the first press.
    /// </summary>
    long _StartDepuis = -1;
    /// <summary>
    /// Set once the hold limit fires, so the escape fires only once per hold.
    /// </summary>
    bool _EchappatoireSignalee;

    /// <summary>Vrai si le keyCode appartient à la table : l'appelant peut alors le considérer comme consommé.</summary>
    public bool EstBoutonDeManette(int code) => _Entrees.ContainsKey(code);

    /// <summary>Vrai si le keyCode est associé à Start (108 par défaut, redéfinissable).</summary>
    public bool EstStart(int code) => _Entrees.TryGetValue(code, out var e) && e.Cible == Cible.Start;

    /// <summary>
    /// Axe Android vers axe de manette.
    /// GAS/BRAKE sont traités comme les gâchettes : certaines manettes les exposent au lieu des axes 17/18.
    /// </summary>
    public static AxeManette? TraduireCodeAxe(int codeAxe) => codeAxe switch
    {
        CodeAxeX => AxeManette.StickGaucheX,
        CodeAxeY => AxeManette.StickGaucheY,
        CodeAxeZ => AxeManette.StickDroitX,
        CodeAxeRz => AxeManette.StickDroitY,
        CodeAxeLTrigger => AxeManette.GachetteGauche,
        CodeAxeRTrigger => AxeManette.GachetteDroite,
        CodeAxeBrake => AxeManette.GachetteGauche,
        CodeAxeGas => AxeManette.GachetteDroite,
        CodeAxeHatX => AxeManette.ChapeauX,
        CodeAxeHatY => AxeManette.ChapeauY,
        _ => null,
    };

    /// <summary>
    /// Overwrites any existing entry for the code, default mappings included.
    /// </summary>
    public void DefinirBouton(int code, BoutonManette bits) => _Entrees[code] = new(Cible.Bits, bits);

    public void DefinirGachette(int code, bool gauche)
        => _Entrees[code] = new(gauche ? Cible.GachetteGauche : Cible.GachetteDroite, 0);

    /// <summary>Associe un keyCode au bouton Start.</summary>
    public void DefinirStart(int code) => _Entrees[code] = new(Cible.Start, BoutonManette.Start);

    public void DefinirCourse(AxeManette axe, float min, float max)
    {
        if (max <= min) return; // course nulle ou inversée : on garde la course par défaut
        // Both bounds are written together, so max > min always holds and Normalise never divides
        // by zero.
        _Mins[(int)axe] = min;
        _Maxs[(int)axe] = max;
    }

    public (float Min, float Max) Course(AxeManette axe) => (_Mins[(int)axe], _Maxs[(int)axe]);

    public DecisionBouton Appui(int code, bool enfonce, long maintenantMs)
    {
        // Unknown codes leave _Vu unchanged, so a device sending only foreign keys keeps Etat
        // null.
        if (!_Entrees.TryGetValue(code, out var e)) return DecisionBouton.Etranger;
        _Vu = true;
        // Cleared by every mapped key, so the flag describes only the latest event; read it right
        // after the Start release.
        StartRelacheApresEchappatoire = false;

        switch (e.Cible)
        {
            case Cible.Bits:
                // A key shared with others (arrows, A, Back) clears its bits on release even if
                // another key for the same bits is still down.
                if (enfonce) _Bits |= e.Bits; else _Bits &= ~e.Bits;
                break;

            case Cible.GachetteGauche:
                _GachetteGaucheBouton = enfonce ? GachetteAppuyee : (byte)0;
                break;

            case Cible.GachetteDroite:
                _GachetteDroiteBouton = enfonce ? GachetteAppuyee : (byte)0;
                break;

            case Cible.Start:
                if (enfonce)
                {
                    // Key repeats while held are ignored: the timer keeps the first press time,
                    // and after the escape a repeat does not set the bit again.
                    if (_StartDepuis < 0) { _Bits |= BoutonManette.Start; _StartDepuis = maintenantMs; _EchappatoireSignalee = false; }
                }
                else
                {
                    // Relâchement : le bit Start ne doit jamais rester collé.
                    _Bits &= ~BoutonManette.Start;
                    // Captured before the reset below, otherwise the release could never report
                    // that the escape fired.
                    StartRelacheApresEchappatoire = _EchappatoireSignalee;
                    _StartDepuis = -1;
                    _EchappatoireSignalee = false;
                }
                break;
        }
        return DecisionBouton.Applique;
    }

    /// <summary>À appeler depuis la boucle de diffusion : au-delà de la durée, on relâche Start tout seul.</summary>
    public bool VerifierEchappatoire(long maintenantMs)
    {
        // Example: Start pressed at 1000 ms gives false at 1699 and true at 1700, then false on
        // later calls until Start is released.
        if (_StartDepuis < 0 || _EchappatoireSignalee || maintenantMs - _StartDepuis < DureeEchappatoireMs) return false;
        _EchappatoireSignalee = true;
        _Bits &= ~BoutonManette.Start;
        return true;
    }

    /// <summary>Vrai si Start a été relâché après expiration de l'échappatoire.</summary>
    public bool StartRelacheApresEchappatoire { get; private set; }

    /// <summary>Start est physiquement enfoncé.</summary>
    public bool StartTenu => _StartDepuis >= 0;

    public void Axe(AxeManette axe, float valeur)
    {
        // A NaN or infinite reading keeps the previous value instead of corrupting the state.
        if (float.IsNaN(valeur) || float.IsInfinity(valeur)) return;
        _Vu = true;
        _Valeurs[(int)axe] = valeur;
    }

    /// <summary>Marque la manette comme vue sans changer son état.</summary>
    public void MarquerVu() => _Vu = true;

    /// <summary>Relâche tout (annulation ou sortie d'écran) : l'hôte reçoit l'état neutre, pas la dernière pression.</summary>
    public void RelacherTout()
    {
        // _Vu is kept on purpose: the host then receives an explicit neutral state rather than
        // nothing.
        _Bits = 0;
        _GachetteGaucheBouton = 0;
        _GachetteDroiteBouton = 0;
        Array.Clear(_Valeurs);
        _StartDepuis = -1;
        _EchappatoireSignalee = false;
        StartRelacheApresEchappatoire = false;
    }

    /// <summary>Changement de manette : relâche tout et oublie qu'une manette a été vue.</summary>
    public void Oublier() { RelacherTout(); _Vu = false; }

    /// <summary>Vrai si un bouton ou un axe a été vu depuis la dernière remise à zéro.</summary>
    public bool Vu => _Vu;

    /// <summary>
    /// État à envoyer à l'hôte. Null tant que rien n'a été vu.
    /// </summary>
    public EtatXInput? Etat => _Vu ? new EtatXInput(
        (ushort)(_Bits | BitsChapeau()),
        Math.Max(_GachetteGaucheBouton, Octet(AxeManette.GachetteGauche)),
        Math.Max(_GachetteDroiteBouton, Octet(AxeManette.GachetteDroite)),
        Short(AxeManette.StickGaucheX), Short(AxeManette.StickGaucheY),
        Short(AxeManette.StickDroitX), Short(AxeManette.StickDroitY)) : null;

    /// <summary>
    /// Triggers rest at their minimum, sticks and hat at the midpoint. Example: range -1..1 gives
    /// amplitude 2 and a dead zone of 0.03, so any |value| below 0.03 counts as rest.
    /// </summary>
    bool AuRepos(AxeManette axe)
    {
        var i = (int)axe;
        var amplitude = _Maxs[i] - _Mins[i];
        if (amplitude <= 0) return true;
        var repos = axe is AxeManette.GachetteGauche or AxeManette.GachetteDroite ? _Mins[i] : (_Mins[i] + _Maxs[i]) * 0.5f;
        return Math.Abs(_Valeurs[i] - repos) < ZoneRepos * amplitude;
    }

    /// <summary>
    /// Example: stick range 0..255 with value 191.25 gives (191.25 - 127.5) / 127.5 = 0.5. Trigger
    /// range 0..1 with 0.5 gives 0.5. Out-of-range values are clamped.
    /// </summary>
    float Normalise(AxeManette axe)
    {
        var i = (int)axe;
        var amplitude = _Maxs[i] - _Mins[i];
        if (axe is AxeManette.GachetteGauche or AxeManette.GachetteDroite)
            return Math.Clamp((_Valeurs[i] - _Mins[i]) / amplitude, 0f, 1f);
        return Math.Clamp((_Valeurs[i] - (_Mins[i] + _Maxs[i]) * 0.5f) / (amplitude * 0.5f), -1f, 1f);
    }

    short Short(AxeManette axe)
    {
        if (AuRepos(axe)) return 0;
        var v = Normalise(axe);
        if (axe is AxeManette.StickGaucheY or AxeManette.StickDroitY) v = -v; // Android : bas positif, XInput : haut positif
        // Range is symmetric: 1 gives 32767 and -1 gives -32767, never -32768.
        return (short)Math.Round(v * 32767);
    }

    byte Octet(AxeManette axe)
    {
        if (AuRepos(axe)) return 0;
        // Math.Round rounds halves to even: 0.5 gives 127.5, which becomes 128.
        return (byte)Math.Round(Normalise(axe) * 255);
    }

    /// <summary>
    /// The hat counts as pressed past half travel. Unlike the sticks, Y is not inverted: a negative
    /// hat Y means up.
    /// </summary>
    BoutonManette BitsChapeau()
    {
        var bits = (BoutonManette)0;
        if (!AuRepos(AxeManette.ChapeauX))
        {
            var x = Normalise(AxeManette.ChapeauX);
            if (x <= -0.5f) bits |= BoutonManette.Gauche; else if (x >= 0.5f) bits |= BoutonManette.Droite;
        }
        if (!AuRepos(AxeManette.ChapeauY))
        {
            var y = Normalise(AxeManette.ChapeauY);
            if (y <= -0.5f) bits |= BoutonManette.Haut; else if (y >= 0.5f) bits |= BoutonManette.Bas;
        }
        return bits;
    }

    /// <summary>
    /// Several keys share a bit: navigation keys repeat the arrows, D-pad centre acts as A, and
    /// both Select and Mode give Back.
    /// </summary>
    static Dictionary<int, Entree> TableParDefaut() => new()
    {
        [CodeDpadHaut] = new(Cible.Bits, BoutonManette.Haut),
        [CodeDpadBas] = new(Cible.Bits, BoutonManette.Bas),
        [CodeDpadGauche] = new(Cible.Bits, BoutonManette.Gauche),
        [CodeDpadDroite] = new(Cible.Bits, BoutonManette.Droite),
        [CodeDpadHautGauche] = new(Cible.Bits, BoutonManette.Haut | BoutonManette.Gauche),
        [CodeDpadHautDroit] = new(Cible.Bits, BoutonManette.Haut | BoutonManette.Droite),
        [CodeDpadBasGauche] = new(Cible.Bits, BoutonManette.Bas | BoutonManette.Gauche),
        [CodeDpadBasDroit] = new(Cible.Bits, BoutonManette.Bas | BoutonManette.Droite),

        // Touches de navigation : mêmes flèches que le D-pad.
        [CodeNavigationHaut] = new(Cible.Bits, BoutonManette.Haut),
        [CodeNavigationBas] = new(Cible.Bits, BoutonManette.Bas),
        [CodeNavigationGauche] = new(Cible.Bits, BoutonManette.Gauche),
        [CodeNavigationDroite] = new(Cible.Bits, BoutonManette.Droite),

        // Centre du D-pad : même bouton que A
        [CodeDpadCentre] = new(Cible.Bits, BoutonManette.A),

        [CodeButtonA] = new(Cible.Bits, BoutonManette.A),
        [CodeButtonB] = new(Cible.Bits, BoutonManette.B),
        [CodeButtonX] = new(Cible.Bits, BoutonManette.X),
        [CodeButtonY] = new(Cible.Bits, BoutonManette.Y),
        [CodeButtonL1] = new(Cible.Bits, BoutonManette.EpauleGauche),
        [CodeButtonR1] = new(Cible.Bits, BoutonManette.EpauleDroite),
        [CodeButtonL2] = new(Cible.GachetteGauche, 0),
        [CodeButtonR2] = new(Cible.GachetteDroite, 0),
        [CodeButtonThumbl] = new(Cible.Bits, BoutonManette.StickGauche),
        [CodeButtonThumbr] = new(Cible.Bits, BoutonManette.StickDroit),
        [CodeButtonStart] = new(Cible.Start, BoutonManette.Start),
        [CodeButtonSelect] = new(Cible.Bits, BoutonManette.Back),
        [CodeButtonMode] = new(Cible.Bits, BoutonManette.Back),
        [CodeGuide] = new(Cible.Bits, BoutonManette.Guide),
    };
}
