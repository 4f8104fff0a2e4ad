using Xunit;
using Avalonia.Input;
using RalneRo.Controller.Core.Session;
using RalneRo.Protocol;

namespace RalneRo.Tests.Core;

/// <summary>Clavier (touches mortes, combinaisons) et manettes (état, rappel, vibration).</summary>
public sealed class EntreesTests
{
    private const int VkCirconflexe = 0xDD, VkE = 0x45, VkCtrl = 0x11;

    /// <summary>Disposition française réduite : ^ est une touche morte, E donne e.</summary>
    private sealed class DispositionAzerty : IDispositionClavier
    {
        public LectureTouche Lire(int vk, bool maj, bool altGr) => vk switch
        {
            VkCirconflexe => new LectureTouche(true, maj ? "¨" : "^"),
            VkE => new LectureTouche(false, maj ? "E" : "e"),
            _ => new LectureTouche(false, null),
        };
    }

    [Fact]
    public void LaToucheMorteComposeEtLesRaccourcisPassentBruts()
    {
        var composeur = new ComposeurTouchesMortes(new DispositionAzerty());

        Assert.Empty(composeur.Traiter(VkCirconflexe, true));
        Assert.Empty(composeur.Traiter(VkCirconflexe, false));
        Assert.Equal("^", composeur.MorteEnAttente);
        Assert.Equal([ActionClavier.Saisie("ê")], composeur.Traiter(VkE, true));
        Assert.Empty(composeur.Traiter(VkE, false));
        Assert.Equal([ActionClavier.Touche(VkE, true)], composeur.Traiter(VkE, true));
        composeur.Traiter(VkE, false);

        // Ctrl tenu : la touche morte part telle quelle, rien n'est composé.
        composeur.Traiter(VkCtrl, true);
        Assert.Equal([ActionClavier.Touche(VkCirconflexe, true)], composeur.Traiter(VkCirconflexe, true));
        Assert.Null(composeur.MorteEnAttente);

        Assert.Equal("^", ComposeurTouchesMortes.Composer("^", " "));
        Assert.Equal("¨q", ComposeurTouchesMortes.Composer("¨", "q")); // rien de précomposé : l'accent puis la lettre
        Assert.Equal([0x45, 0, 0, 0, 1], CorpsEntrees.Touche(VkE, true));
    }

    [Fact]
    public void LesCombinaisonsEnfoncentPuisRelachentEnOrdreInverse()
    {
        var altF4 = CombosClavier.Tous.Single(c => c.Libelle == "Alt + F4");
        Assert.Equal([(0x12, true), (0x73, true), (0x73, false), (0x12, false)], altF4.VersSequences());

        // Les codes des combinaisons sont ceux que donne le clavier local.
        var paires = new (Key Touche, VirtualKey Code)[]
        {
            (Key.Escape, VirtualKey.Escape), (Key.Tab, VirtualKey.Tab), (Key.F4, VirtualKey.F4),
            (Key.LeftAlt, VirtualKey.Menu), (Key.LeftCtrl, VirtualKey.Control), (Key.LeftShift, VirtualKey.Shift),
            (Key.LWin, VirtualKey.LWin), (Key.D, VirtualKey.D), (Key.E, VirtualKey.E), (Key.I, VirtualKey.I),
            (Key.L, VirtualKey.L), (Key.R, VirtualKey.R),
        };
        Assert.All(paires, p => Assert.Equal((int)p.Code, TouchesVirtuelles.Traduire(p.Touche)));
    }

    [Fact]
    public void LaManetteEstAnnonceeRappeleeDebrancheeEtVibre()
    {
        var suivi = new SuiviManettes();
        var etat = new EtatXInput(0x1000 | 0x0800 | 0x0001, 10, 255, -32768, 32767, 0, 1);

        var message = suivi.Suivre(0, etat, 0);
        Assert.Equal(new ManetteMessage(0, true, BoutonManette.A | BoutonManette.Haut, 10, 255, -32768, 32767, 0, 1), message);
        Assert.Null(suivi.Suivre(0, etat, 100));
        Assert.NotNull(suivi.Suivre(0, etat, 100 + SuiviManettes.RappelMs));
        Assert.NotNull(suivi.Suivre(0, etat with { GachetteGauche = 0 }, 101 + SuiviManettes.RappelMs));
        suivi.Suivre(2, etat, 0);

        Assert.Equal(ManetteMessage.Debranchee(0), suivi.Suivre(0, null, 2000));
        Assert.Null(suivi.Suivre(0, null, 2001));
        Assert.Equal([ManetteMessage.Debranchee(2)], suivi.Arreter());
        Assert.Equal(0, suivi.Annoncees);

        Assert.Equal(((ushort)65535, (ushort)32896), SuiviManettes.VersXInput(new VibrationManetteMessage(0, 255, 128)));
    }
}
