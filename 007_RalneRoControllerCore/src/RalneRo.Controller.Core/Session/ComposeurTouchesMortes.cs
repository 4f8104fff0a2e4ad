using System.Text;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>Lecture d'une touche par la disposition clavier : touche morte ou texte produit.</summary>
public readonly record struct LectureTouche(bool Morte, string? Texte);

/// <summary>Une action clavier envoyée par <see cref="ComposeurTouchesMortes.Traiter"/>, dans l'ordre.</summary>
public readonly record struct ActionClavier(int Vk, bool Enfonce, string? Texte)
{
    /// <summary>Touche seule, enfoncée ou relâchée.</summary>
    public static ActionClavier Touche(int vk, bool enfonce) => new(vk, enfonce, null);

    /// <summary>Unité de texte prête à taper telle quelle (chaîne composée).</summary>
    public static ActionClavier Saisie(string texte) => new(0, false, texte);
}

/// <summary>
/// Détecte les touches mortes (un accent pur) et compose le caractère accentué, en
/// n'envoyant que le texte résultant à la place des touches du clavier.
/// </summary>
/// <remarks>
/// Un accent saisi pendant que Ctrl, Alt ou la touche Windows est tenu est transmis tel
/// quel (raccourcis préservés) ; AltGr (Alt droit, ou Ctrl + Alt) reste en revanche composé.
/// </remarks>
public sealed class ComposeurTouchesMortes
{
    private readonly IDispositionClavier _disposition;
    private const int VkRetourArriere = 8;
    private const int VkEchap = 27;
    private readonly object _verrou = new();
    private readonly HashSet<int> _tenues = [];
    private readonly HashSet<int> _absorbees = [];
    private string? _morteEnAttente;
    private bool _actif = true;

    public ComposeurTouchesMortes(IDispositionClavier disposition)
    {
        _disposition = disposition;
    }

    /// <summary>
    /// Interrupteur global : désactivé, les touches sont transmises brutes et l'accent en
    /// attente est oublié.
    /// </summary>
    public bool Actif
    {
        get { lock (_verrou) return _actif; }
        set { lock (_verrou) { _actif = value; if (!value) _morteEnAttente = null; } }
    }

    /// <summary>L'accent semi-composé en attente de la prochaine saisie (null si aucun).</summary>
    public string? MorteEnAttente { get { lock (_verrou) return _morteEnAttente; } }

    /// <summary>À rappeler quand la session distante se (re)connecte.</summary>
    public void Reinitialiser()
    {
        lock (_verrou)
        {
            _morteEnAttente = null;
            _tenues.Clear();
            _absorbees.Clear();
        }
    }

    /// <summary>
    /// Traite une saisie brute (vk + sens) et renvoie la séquence exacte d'actions à
    /// envoyer en remplacement, dans l'ordre : texte composé, ou touche brute inchangée.
    /// </summary>
    public IReadOnlyList<ActionClavier> Traiter(int vk, bool enfonce)
    {
        lock (_verrou)
        {
            return TraiterVerrouille(vk, enfonce);
        }
    }

    private IReadOnlyList<ActionClavier> TraiterVerrouille(int vk, bool enfonce)
    {
        // Auto-répétition OS d'une touche déjà enfoncée : transmise telle quelle.
        var repetition = enfonce && !_tenues.Add(vk);

        if (!enfonce)
        {
            _tenues.Remove(vk);
            return _absorbees.Remove(vk) ? [] : [ActionClavier.Touche(vk, false)];
        }
        if (_absorbees.Contains(vk))
            return [];

        if (!_actif || EstModificateur(vk) || repetition)
            return [ActionClavier.Touche(vk, true)];

        // AltGr : Alt droit, ou Ctrl + Alt ensemble.
        var altGr = _tenues.Contains(165)
            || (_tenues.Any(EstCtrl) && _tenues.Any(EstAlt));
        // Raccourci : Ctrl, Alt ou Windows tenu hors AltGr, la touche passe brute.
        var ctrlAlt = !altGr
            && (_tenues.Any(EstCtrl) || _tenues.Any(EstAlt) || _tenues.Contains(91) || _tenues.Contains(92));
        if (ctrlAlt)
            return [ActionClavier.Touche(vk, true)];
        var maj = _tenues.Any(EstMaj);

        var r = _disposition.Lire(vk, maj, altGr);

        if (r.Morte)
        {
            // Touche morte : absorbée ; deux mortes de suite donnent les deux accents.
            _absorbees.Add(vk);
            var texte = r.Texte ?? "";
            if (_morteEnAttente is { } attente)
            {
                _morteEnAttente = null;
                return [ActionClavier.Saisie(attente + texte)];      // double accent réel
            }
            _morteEnAttente = texte;
            return [];
        }

        var enAttente = _morteEnAttente;
        if (enAttente == null)
            return [ActionClavier.Touche(vk, true)];

        // Annulation : Retour arrière/Échap abandonnent l'accent en attente.
        if (vk == VkRetourArriere || vk == VkEchap)
        {
            _morteEnAttente = null;
            _absorbees.Add(vk);                       // son relâchement sera absorbé
            return [];
        }

        if (r.Texte is { Length: > 0 } t && !char.IsControl(t[0]))
        {
            _morteEnAttente = null;
            _absorbees.Add(vk);                       // son relâchement sera absorbé
            return [ActionClavier.Saisie(Composer(enAttente, t))];
        }

        return [ActionClavier.Touche(vk, true)];
    }

    /// <summary>
    /// Compose un accent (glyphe présenté par la touche morte) avec le texte qui suit, en
    /// ajoutant le caractère combinant correspondant puis en normalisant en NFC ; si rien
    /// ne se compose, renvoie l'accent suivi du texte.
    /// </summary>
    public static string Composer(string morte, string texte)
    {
        // Barre d'espace après une morte : l'accent seul.
        if (texte == " ")
            return morte;

        if (morte.Length == 1)
        {
            if (Diacritique(morte[0]) is { } combine)
            {
                // Normalize(NFC) ne compose vraiment que s'il y a une lettre avant le
                // combinant ; sinon la longueur change et on garde la forme brute.
                var compose = string.Concat(texte, combine).Normalize(NormalizationForm.FormC);
                if (compose.Length == texte.Length)
                    return compose;
            }
        }
        return morte + texte;
    }

    /// <summary>
    /// Caractère combinant Unicode pour chaque glyphe d'accent présenté par une touche
    /// morte : aigu/grave/circonflexe/tréma/tilde/cédille/anneau/caron/brève/double aigu/
    /// ogonek/macron/point suscrit.
    /// </summary>
    private static char? Diacritique(char c) => c switch
    {
        '^' or 'ˆ' => '̂',               // circonflexe
        '"' or '¨' => '̈',               // tréma
        '`' or 'ˋ' => '̀',               // accent grave
        '\'' or '´' or 'ˊ' => '́',       // accent aigu
        '~' or '˜' => '̃',               // tilde
        '¸' => '̧',                      // cédille
        '°' or '˚' => '̊',               // anneau
        'ˇ' => '̌',                      // caron
        '˘' => '̆',                      // brève
        '˝' => '̋',                      // double accent aigu
        '˛' => '̨',                      // ogonek
        '¯' => '̄',                      // macron
        '˙' => '̇',                      // point suscrit
        _ => null
    };

    private static bool EstModificateur(int vk) =>
        EstMaj(vk) || EstCtrl(vk) || EstAlt(vk) || vk == 20 || vk == 91 || vk == 92;

    private static bool EstMaj(int vk) => vk == 16 || vk == 160 || vk == 161;
    private static bool EstCtrl(int vk) => vk == 17 || vk == 162 || vk == 163;
    private static bool EstAlt(int vk) => vk == 18 || vk == 164 || vk == 165;
}
