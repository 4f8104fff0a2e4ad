using System;
using System.Collections.Generic;
using System.Linq;

namespace RalneRo.Controller.Core.Session;

/// <summary>Une action d'entrée à transmettre à l'hôte — émise par <see cref="GestesTactiles"/>.</summary>
public abstract record ActionSouris;

public sealed record DeplacerSouris(int X, int Y) : ActionSouris;

public sealed record BoutonSouris(int Bouton, bool Enfonce) : ActionSouris;

public sealed record MoletteSouris(int Delta) : ActionSouris;

/// <summary>Geste « ouvrir le menu des options » : trois doigts appuyés ensemble. Aucun message n'est envoyé au poste distant : le menu est local à l'opérateur (doc/architecture.md §8.3).</summary>
public sealed record GesteOptions : ActionSouris;

/// <summary>Traduit un balayage tactile en actions souris, en mode <see cref="ModeTactile.Direct"/> comme en mode <see cref="ModeTactile.Trackpad"/>.</summary>
/// <remarks>
/// <para>Logique pure, sans Avalonia ni réseau (testable, architecture.md §12.2). Trois doigts posés ensemble déclenchent le geste d'options.</para>
/// <para>Mode tactile : un balayage déplace le curseur mais n'enfonce jamais le bouton (un écran tactile ne doit pas dessiner par inadvertance), un tap d'un doigt est un clic gauche, un doigt reposé juste après un tap puis déplacé est du glisser, deux doigts immobiles sont un clic droit, deux doigts qui bougent sont la molette (décision 37).</para>
/// <para>Mode direct : le doigt EST la souris — le curseur suit le doigt. Le toucher enfonce le bouton gauche (pas de tap-et-delai : le propre du mode direct est l'instantanéité, sinon on retomberait dans le comportement tactile). Relâcher relâche.</para>
/// </remarks>
public sealed class GestesTactiles
{
    public const double SeuilTap = 10;
    public const long DureeTapMs = 250;
    public const long DelaiGlisserMs = 300;
    public const double PasMolette = 40;

    public ModeTactile Mode { get; set; }
    /// <summary>Même réglage que `FluxVue.Etirer` : doit rester identique pour que curseur local et curseur distant ne divergent pas.</summary>
    public bool Etirer { get; set; }
    public double Sensibilite { get; set; } = 1.5;

    private double _vueLargeur, _vueHauteur;
    private int _frameLargeur, _frameHauteur;
    private readonly Dictionary<long, (double X, double Y)> _doigts = new();
    private double _curseurX, _curseurY;
    private double _debutX, _debutY, _dernierX, _dernierY;
    private long _debutMs;
    private bool _bouge;
    private bool _gaucheEnfonce;
    /// <summary>Doigt reposé peu après un tap : un balayage devient un glisser bouton enfoncé (décision 37).</summary>
    private bool _peutGlisser;
    private long _finTapMs = long.MinValue;
    private bool _deuxDoigts;
    private bool _deuxDoigtsBouge;
    private long _debutDeuxDoigtsMs;
    private double _ancreMoletteY;
    /// <summary>Analogue à `_deuxDoigts` pour le geste « ouvrir les options » — doit être distingué du tap à deux doigts du clic droit (décision 31).</summary>
    private bool _troisDoigts;
    private bool _troisDoigtsBouge;
    private long _debutTroisDoigtsMs;
    private readonly Dictionary<long, (double X, double Y)> _departsTroisDoigts = new();

    public const long DureeTapTroisDoigtsMs = 400;

    /// <summary>Position du curseur local en coordonnées frame.</summary>
    public (int X, int Y) Curseur => ((int)Math.Round(_curseurX), (int)Math.Round(_curseurY));

    public void DefinirGeometrie(double vueLargeur, double vueHauteur, int frameLargeur, int frameHauteur)
    {
        var premièreFoisAvecGéométrie = _frameLargeur <= 0 && frameLargeur > 0;
        _vueLargeur = vueLargeur;
        _vueHauteur = vueHauteur;
        _frameLargeur = frameLargeur;
        _frameHauteur = frameHauteur;
        if (premièreFoisAvecGéométrie)
        {
            _curseurX = frameLargeur / 2d;
            _curseurY = frameHauteur / 2d;
        }

        BornerCurseur();
    }

    public IReadOnlyList<ActionSouris> Appui(long doigt, double x, double y, long ms)
    {
        var actions = new List<ActionSouris>();
        _doigts[doigt] = (x, y);

        if (_doigts.Count == 2)
        {
            RelacherGauche(actions);
            _deuxDoigts = true;
            _deuxDoigtsBouge = false;
            _debutDeuxDoigtsMs = ms;
            _ancreMoletteY = CentreY();
            return actions;
        }

        if (_doigts.Count == 3)
        {
            RelacherGauche(actions);
            _deuxDoigts = true;
            _deuxDoigtsBouge = true;
            _troisDoigts = true;
            _troisDoigtsBouge = false;
            _debutTroisDoigtsMs = ms;
            _departsTroisDoigts.Clear();
            foreach (var (id, point) in _doigts)
            {
                _departsTroisDoigts[id] = point;
            }

            return actions;
        }

        if (_doigts.Count > 3)
        {
            _troisDoigtsBouge = true;
            return actions;
        }

        _deuxDoigts = false;
        _debutX = _dernierX = x;
        _debutY = _dernierY = y;
        _debutMs = ms;
        _bouge = false;

        if (Mode == ModeTactile.Direct)
        {
            if (VersFrame(x, y) is (int fx, int fy))
            {
                PlacerCurseur(fx, fy, actions);
                actions.Add(new BoutonSouris(0, true));
                _gaucheEnfonce = true;
            }
        }
        else
        {
            _peutGlisser = _finTapMs != long.MinValue && ms - _finTapMs <= DelaiGlisserMs;
        }

        return actions;
    }

    public IReadOnlyList<ActionSouris> Deplacement(long doigt, double x, double y, long ms)
    {
        var actions = new List<ActionSouris>();
        if (!_doigts.ContainsKey(doigt))
        {
            return actions;
        }

        _doigts[doigt] = (x, y);

        if (_troisDoigts)
        {
            // Seuil doublé par rapport au tap d'un doigt : la gigue d'un appui à trois doigts ne doit pas annuler le geste.
            if (_departsTroisDoigts.TryGetValue(doigt, out var départ) && Distance(x - départ.X, y - départ.Y) > SeuilTap * 2)
            {
                _troisDoigtsBouge = true;
            }

            return actions;
        }

        if (_deuxDoigts)
        {
            if (_doigts.Count == 2)
            {
                var centreActuel = CentreY();
                var delta = centreActuel - _ancreMoletteY;
                while (Math.Abs(delta) >= PasMolette)
                {
                    actions.Add(new MoletteSouris(delta < 0 ? -120 : 120));
                    _ancreMoletteY += Math.Sign(delta) * PasMolette;
                    delta = centreActuel - _ancreMoletteY;
                    _deuxDoigtsBouge = true;
                }

                if (Math.Abs(delta) > SeuilTap)
                {
                    _deuxDoigtsBouge = true;
                }
            }

            return actions;
        }

        if (!_bouge && Distance(x - _debutX, y - _debutY) > SeuilTap)
        {
            _bouge = true;
            // Mode tactile, doigt reposé juste après un tap : le glisser enfonce le bouton dès le premier mouvement.
            if (Mode == ModeTactile.Trackpad && _peutGlisser)
            {
                actions.Add(new BoutonSouris(0, true));
                _gaucheEnfonce = true;
            }
        }

        if (Mode == ModeTactile.Direct)
        {
            if (_gaucheEnfonce && VersFrame(x, y, borner: true) is (int fx, int fy))
            {
                PlacerCurseur(fx, fy, actions);
            }
        }
        else if (_bouge)
        {
            var facteur = FacteurVueVersFrame() * Sensibilite;
            _curseurX += (x - _dernierX) * facteur;
            _curseurY += (y - _dernierY) * facteur;
            BornerCurseur();
            if (_frameLargeur > 0)
            {
                actions.Add(new DeplacerSouris(Curseur.X, Curseur.Y));
            }
        }

        _dernierX = x;
        _dernierY = y;
        return actions;
    }

    public IReadOnlyList<ActionSouris> Relache(long doigt, double x, double y, long ms)
    {
        var actions = new List<ActionSouris>();
        if (!_doigts.Remove(doigt))
        {
            return actions;
        }

        if (_troisDoigts)
        {
            if (!_troisDoigtsBouge && ms - _debutTroisDoigtsMs <= DureeTapTroisDoigtsMs)
            {
                actions.Add(new GesteOptions());
            }

            _troisDoigtsBouge = true;
            if (_doigts.Count == 0)
            {
                _troisDoigts = false;
                _deuxDoigts = false;
                _finTapMs = long.MinValue;
            }

            return actions;
        }

        if (_deuxDoigts)
        {
            if (_doigts.Count == 1 && !_deuxDoigtsBouge && ms - _debutDeuxDoigtsMs <= DureeTapMs)
            {
                actions.Add(new BoutonSouris(2, true));
                actions.Add(new BoutonSouris(2, false));
                _deuxDoigtsBouge = true;
            }

            if (_doigts.Count == 0)
            {
                _deuxDoigts = false;
                _finTapMs = long.MinValue;
            }

            return actions;
        }

        if (_doigts.Count > 0)
        {
            return actions;
        }

        var isTap = !_bouge && ms - _debutMs <= DureeTapMs;
        if (Mode == ModeTactile.Direct)
        {
            RelacherGauche(actions);
        }
        else if (_gaucheEnfonce)
        {
            RelacherGauche(actions);
            _finTapMs = long.MinValue;
        }
        else if (isTap)
        {
            actions.Add(new BoutonSouris(0, true));
            actions.Add(new BoutonSouris(0, false));
            _finTapMs = _peutGlisser ? long.MinValue : ms;
        }
        else
        {
            _finTapMs = long.MinValue;
        }

        _peutGlisser = false;
        return actions;
    }

    /// <summary>Annule toute séquence en cours — maintien encore actif à l'arrêt de l'appui (architecture.md §8.2). Idempotent, ne relâche que ce qui est réellement enfoncé.</summary>
    public IReadOnlyList<ActionSouris> Annuler()
    {
        var actions = new List<ActionSouris>();
        RelacherGauche(actions);
        _doigts.Clear();
        _deuxDoigts = false;
        _troisDoigts = false;
        _peutGlisser = false;
        _finTapMs = long.MinValue;
        return actions;
    }

    private void RelacherGauche(List<ActionSouris> actions)
    {
        if (_gaucheEnfonce)
        {
            actions.Add(new BoutonSouris(0, false));
            _gaucheEnfonce = false;
        }
    }

    private void PlacerCurseur(int x, int y, List<ActionSouris> actions)
    {
        _curseurX = x;
        _curseurY = y;
        actions.Add(new DeplacerSouris(x, y));
    }

    private (int X, int Y)? VersFrame(double x, double y, bool borner = false)
    {
        if (borner && _frameLargeur > 0 && _vueLargeur > 0)
        {
            var (offsetX, offsetY, largeur, hauteur) = CoordinateMapper.ZoneImage(_vueLargeur, _vueHauteur, _frameLargeur, _frameHauteur, Etirer);
            // -0.001 : dernier pixel utile, la borne haute de CoordinateMapper.VersFrame étant exclue.
            x = Math.Clamp(x, offsetX, offsetX + largeur - 0.001);
            y = Math.Clamp(y, offsetY, offsetY + hauteur - 0.001);
        }

        return CoordinateMapper.VersFrame(x, y, _vueLargeur, _vueHauteur, _frameLargeur, _frameHauteur, Etirer);
    }

    /// <summary>Combien de pixels-frame valent un pixel de la vue, pour que la sensibilité à 1.0 reste la même quel que soit le ratio de la frame.</summary>
    private double FacteurVueVersFrame()
    {
        if (_frameLargeur <= 0 || _vueLargeur <= 0 || _vueHauteur <= 0)
        {
            return 1;
        }

        var (_, _, largeurImage, _) = CoordinateMapper.ZoneImage(_vueLargeur, _vueHauteur, _frameLargeur, _frameHauteur, Etirer);
        return _frameLargeur / largeurImage;
    }

    private void BornerCurseur()
    {
        if (_frameLargeur > 0)
        {
            _curseurX = Math.Clamp(_curseurX, 0, _frameLargeur - 1);
            _curseurY = Math.Clamp(_curseurY, 0, _frameHauteur - 1);
        }
    }

    private double CentreY() => _doigts.Values.Average(d => d.Y);

    private static double Distance(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);
}
