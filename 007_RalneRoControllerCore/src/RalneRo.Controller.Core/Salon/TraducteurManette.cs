using RalneRo.Controller.Core.Session;

namespace RalneRo.Controller.Core.Salon;

/// <summary>
/// Traduit l'état du pavé XInput en commandes de salon. Seuls les fronts montants des boutons
/// comptent. La croix et le stick se répètent au maintien. Le Guide vient du bit dédié, du chord
/// BACK+START tenu, ou de START maintenu seul.
/// </summary>
public sealed class TraducteurManette
{
    /// <summary>BACK+START maintenus ensemble.</summary>
    public static readonly TimeSpan DelaiCombinaison = TimeSpan.FromMilliseconds(500);
    /// <summary>START maintenu seul.</summary>
    public static readonly TimeSpan DelaiAppuiLongStart = TimeSpan.FromMilliseconds(700);
    /// <summary>Le bit Guide de wButtons.</summary>
    public const ushort BitGuide = 0x0400;
    /// <summary>
    /// A stick direction starts only at 16000 on one axis, then lasts until both axes drop below
    /// 12000. At 14000 a held direction stays, but a new one does not start.
    /// </summary>
    public const short SeuilStick = 16000;
    public const short SeuilRelacheStick = 12000;

    // wButtons XInput.
    private const ushort Haut = 0x0001, Bas = 0x0002, Gauche = 0x0004, Droite = 0x0008;
    private const ushort Start = 0x0010, Back = 0x0020;
    private const ushort Lb = 0x0100, Rb = 0x0200, A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;

    private readonly RepetitionFleches _repetition = new();
    private ushort _precedents;
    private DirectionNavigation? _directionStick;
    private TimeSpan? _debutCombinaison;
    private TimeSpan? _debutStart;
    private bool _guideEmis;

    /// <summary>
    /// Une passe de scrutation : les <b>fronts montants</b> des boutons pour qu'un maintien
    /// ne se répète pas à chaque passe, puis la direction du stick déjà quantifiée.
    /// </summary>
    public IReadOnlyList<CommandeSalon> Lire(EtatXInput? etat, TimeSpan maintenant, bool enJeu)
    {
        // A null state reads as no buttons, which clears both hold timers and re-arms Guide.
        var boutons = etat?.Boutons ?? 0;
        var sorties = new List<CommandeSalon>(2);

        // Each timer starts on the first pass matching its pattern and clears once the pattern
        // breaks. BACK excludes START-alone, so only one timer runs at a time.
        var combinaison = (boutons & (Back | Start)) == (Back | Start);
        var startSeul = (boutons & (Back | Start)) == Start;
        _debutCombinaison = combinaison ? _debutCombinaison ?? maintenant : null;
        _debutStart = startSeul ? _debutStart ?? maintenant : null;
        // Le bit peut être livré par l'octet XINPUT tout seul, ou reconstitué de BACK+START tenus
        // ensemble ou de START seul maintenu — trois formes d'une même intention, jamais « en plus ».
        var guide = (boutons & BitGuide) != 0
            || _debutCombinaison is { } dx && maintenant - dx >= DelaiCombinaison
            || _debutStart is { } ds && maintenant - ds >= DelaiAppuiLongStart;
        // Guide fires once per hold and re-arms only when BACK, START and the Guide bit are all
        // released.
        if (guide && !_guideEmis)
        {
            sorties.Add(CommandeSalon.Guide);
            _guideEmis = true;
        }
        else if ((boutons & (Back | Start | BitGuide)) == 0)
        {
            _guideEmis = false;
        }

        // In game only Guide can come out, but _precedents still follows the pad. A button kept
        // held on return is therefore not a new press.
        if (enJeu)
        {
            // Reprise neuve : le jeu repassé en surface ne doit rien avoir « déjà vu »
            // ni hérité d'un maintien abandonné.
            _repetition.Reinitialiser();
            _directionStick = null;
            _precedents = boutons;
            return sorties;
        }

        // Croix avant stick.
        var brut = (boutons & 0x0F) switch
        {
            Haut => (DirectionNavigation?)DirectionNavigation.Haut,
            Bas => DirectionNavigation.Bas,
            Gauche => DirectionNavigation.Gauche,
            Droite => DirectionNavigation.Droite,
            _ => null,
        };
        // Le stick n'est comparé qu'à lui-même, pour son hystérésis.
        _directionStick = DirectionStick(etat, _directionStick);

        // La croix prime sur le stick à chaque passe.
        var direction = _repetition.Lire(brut ?? _directionStick, maintenant);
        // A D-pad reporting two direction bits matches no single case, so the stick direction is
        // used instead.
        if (direction is { } d)
        {
            sorties.Add(d switch
            {
                DirectionNavigation.Haut => CommandeSalon.Haut,
                DirectionNavigation.Bas => CommandeSalon.Bas,
                DirectionNavigation.Gauche => CommandeSalon.Gauche,
                _ => CommandeSalon.Droite,
            });
        }

        var nouveaux = (ushort)(boutons & ~_precedents);
        // While Guide is latched, face buttons are dropped. _precedents still advances, so they
        // are not replayed afterwards.
        if (!_guideEmis)
        {
            Ajouter(nouveaux, A, CommandeSalon.Valider, sorties);
            Ajouter(nouveaux, B, CommandeSalon.Retour, sorties);
            Ajouter(nouveaux, X, CommandeSalon.Action, sorties);
            Ajouter(nouveaux, Y, CommandeSalon.Option, sorties);
            Ajouter(nouveaux, Lb, CommandeSalon.PagePrecedente, sorties);
            Ajouter(nouveaux, Rb, CommandeSalon.PageSuivante, sorties);
        }
        _precedents = boutons;
        return sorties;
    }

    /// <summary>
    /// With _precedents at zero, any button held at the next pass counts as a fresh press.
    /// </summary>
    public void Reinitialiser()
    {
        _repetition.Reinitialiser();
        _precedents = 0;
        _directionStick = null;
        _debutCombinaison = null;
        _debutStart = null;
        _guideEmis = false;
    }

    private static void Ajouter(ushort appuyes, ushort bit, CommandeSalon commande, List<CommandeSalon> commandes)
    {
        if ((appuyes & bit) != 0)
        {
            commandes.Add(commande);
        }
    }

    /// <summary>Direction DOMINANTE du stick gauche, hystérésis comprise. Internal : test unitaire direct.</summary>
    internal static DirectionNavigation? DirectionStick(EtatXInput? etat, DirectionNavigation? precedente)
    {
        if (etat is not { } e)
        {
            return null;
        }
        // The lower threshold applies whenever any direction was held, even if the dominant axis
        // changes. Equal magnitudes resolve to the vertical axis.
        var seuil = precedente is null ? SeuilStick : SeuilRelacheStick;
        var x = e.StickGaucheX;
        var y = e.StickGaucheY;
        if (Math.Abs(x) < seuil && Math.Abs(y) < seuil)
        {
            return null;
        }
        // Voie dominante SEULE : un stick en diagonale ne donne qu'une direction.
        return Math.Abs(y) >= Math.Abs(x)
            ? (y > 0 ? DirectionNavigation.Haut : DirectionNavigation.Bas)
            : (x > 0 ? DirectionNavigation.Droite : DirectionNavigation.Gauche);
    }
}
