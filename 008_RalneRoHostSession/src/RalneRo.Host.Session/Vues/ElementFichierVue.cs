using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RalneRo.Controller.Client.Fichiers;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Vues;

// Une entree de la liste. L'icone et la couleur dependent du genre de l'entree.
public sealed class ElementFichierVue
{
    private static readonly Geometry GeoDossier = StreamGeometry.Parse("M10 4H4a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-8l-2-2z");
    private static readonly Geometry GeoFichier = StreamGeometry.Parse("M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6zm4 18H6V4h7v5h5v11z");
    private static readonly Geometry GeoLecteur = StreamGeometry.Parse("M4 5h16a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2zm0 8v4h16v-4H4zm13 1a1 1 0 1 1 0 2 1 1 0 0 1 0-2z");
    private static readonly Geometry GeoRaccourci = StreamGeometry.Parse("M10 4H4a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-8l-2-2zm4 5 1.2 2.6 2.8.3-2.1 1.9.6 2.8L14 14.2l-2.5 1.4.6-2.8L10 10.9l2.8-.3L14 9z");

    private static readonly IBrush CouleurDossier = new SolidColorBrush(Color.Parse("#E3A33B"));
    private static readonly IBrush CouleurFichier = new SolidColorBrush(Color.Parse("#8A94A6"));
    private static readonly IBrush CouleurLecteur = new SolidColorBrush(Color.Parse("#3B82F6"));

    public ElementFichierVue(EntreeFichier entree, string chemin)
    {
        Entree = entree;
        Chemin = chemin;

        // Date de modification en heure locale.
        Modifie = entree.ModifieMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(entree.ModifieMs).LocalDateTime
            : null;
        NomAffiche = string.IsNullOrEmpty(entree.Libelle) ? entree.Nom : entree.Libelle;

        (Icone, Couleur) = entree.Genre switch
        {
            GenreEntreeFichier.Dossier => (GeoDossier, CouleurDossier),
            GenreEntreeFichier.Lecteur => (GeoLecteur, CouleurLecteur),
            GenreEntreeFichier.Raccourci => (GeoRaccourci, CouleurDossier),
            _ => (GeoFichier, CouleurFichier),
        };

        TailleTexte = entree.Genre switch
        {
            GenreEntreeFichier.Fichier => FormatTaille.Octets(entree.Taille),
            GenreEntreeFichier.Lecteur when entree.Taille > 0 => FormatTaille.Octets(entree.Taille),
            _ => "",
        };
        DateTexte = Modifie?.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) ?? "";

        // Un fichier cache ou systeme est estompe.
        Opacite = (entree.Drapeaux & (DrapeauxEntreeFichier.Cache | DrapeauxEntreeFichier.Systeme)) != 0 ? 0.55 : 1.0;

        // Un raccourci ou un lecteur s'identifie par son libelle : le chemin
        // apparait au survol.
        InfoBulle = entree.Genre is GenreEntreeFichier.Raccourci or GenreEntreeFichier.Lecteur ? chemin : null;
    }

    public EntreeFichier Entree { get; }
    public string Chemin { get; }

    // Nom reel de l'entree : pour un raccourci ou un lecteur, le dernier
    // element du chemin, car le libelle peut etre traduit ou personnalise.
    public string Nom => Entree.Genre is GenreEntreeFichier.Raccourci or GenreEntreeFichier.Lecteur
        ? CheminsFichiers.Nom(Chemin)
        : Entree.Nom;
    public string NomAffiche { get; }
    public Geometry Icone { get; }

    public IBrush Couleur { get; }

    public string TailleTexte { get; }
    public string DateTexte { get; }
    public DateTime? Modifie { get; }
    public double Opacite { get; }
    public string? InfoBulle { get; }

    public bool EstConteneur => Entree.EstConteneur;
    public bool EstRacine => Entree.Genre is GenreEntreeFichier.Raccourci or GenreEntreeFichier.Lecteur;
}

// Separateurs de chemin du poste distant. Ils dependent du poste, jamais
// du Path .NET : le poste local et le poste distant peuvent differer.
public static class CheminsFichiers
{
    private static readonly char[] Separateurs = { '\\', '/' };

    public static string Joindre(string dossier, string nom)
    {
        if (dossier.EndsWith('\\') || dossier.EndsWith('/'))
            return dossier + nom;

        var sep = dossier.Contains('\\') || (dossier.Length == 2 && dossier[1] == ':') || !dossier.Contains('/')
            ? '\\' : '/';
        return dossier + sep + nom;
    }

    public static string Parent(string chemin)
    {
        if (string.IsNullOrEmpty(chemin) || chemin == "/")
            return "";
        var t = chemin.TrimEnd(Separateurs);
        var i = t.LastIndexOfAny(Separateurs);
        if (i < 0)
            return "";                         // deja a la racine : pas de parent
        var parent = t.Substring(0, i);
        if (parent.Length == 0)
            return "/";                        // chemin absolu Unix
        if (parent.Length == 2 && parent[1] == ':')
            return parent + "\\";              // "C:" seul n'est pas un chemin valide
        if (parent.StartsWith("\\\\", StringComparison.Ordinal)
            && parent.IndexOf('\\', 2) < 0)
            return "";                         // \\serveur : c'est deja la racine (partages reseau)
        return parent;
    }

    public static string Nom(string chemin)
    {
        var t = chemin.TrimEnd(Separateurs);
        var i = t.LastIndexOfAny(Separateurs);
        return i < 0 ? t : t[(i + 1)..];
    }

    // Comparaison tolerante aux separateurs et a la casse : "C:\T" et "c:\t" se retrouvent.
    public static bool Egaux(string a, string b) =>
        string.Equals(a.TrimEnd(Separateurs), b.TrimEnd(Separateurs), StringComparison.OrdinalIgnoreCase);
}

// Ce que l'on transporte d'un panneau a l'autre lors d'un glisser. In-process
// (on reste dans la meme appli .NET) : pas besoin de format d'OS, les objets .NET passent.
public sealed class GlisserFichiers
{
    public static readonly DataFormat<GlisserFichiers> Format =
        DataFormat.CreateInProcessFormat<GlisserFichiers>("ralnero-fichiers");

    public GlisserFichiers(PanneauFichiers source, IReadOnlyList<ElementFichierVue> elements)
    {
        Source = source;
        Elements = elements;
    }

    public PanneauFichiers Source { get; }
    public IReadOnlyList<ElementFichierVue> Elements { get; }
}
