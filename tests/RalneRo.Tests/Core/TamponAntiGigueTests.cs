using Xunit;
using RalneRo.Controller.Core.Session;

namespace RalneRo.Tests.Core;

/// <summary>Le tampon de gigue audio : amorce, sous-alimentation, trop-plein.</summary>
public sealed class TamponAntiGigueTests
{
    private static float[] Trame(float valeur) => Enumerable.Repeat(valeur, 8).ToArray();

    [Fact]
    public void AmorceRemetEnOrdreSousAlimenteEtRogneLeTropPlein()
    {
        long maintenant = 0;
        var tampon = new TamponAntiGigue(floatsParTrame: 8, cibleTrames: 2, maxTrames: 3, cibleMaxTrames: 4,
            horlogeMs: () => maintenant);
        var sortie = new float[8];

        // Amorce : rien ne sort avant la cible, puis les trames sortent dans l'ordre des séquences.
        tampon.Deposer(2, Trame(2));
        Assert.False(tampon.Tirer(sortie));
        tampon.Deposer(1, Trame(1));
        Assert.True(tampon.Tirer(sortie));
        Assert.Equal(1f, sortie[^1]);
        tampon.Deposer(1, Trame(9));
        Assert.Equal(1, tampon.JeteesTardives);
        Assert.True(tampon.Tirer(sortie));
        Assert.Equal(2f, sortie[^1]);

        // Sous-alimentation : silence, puis une trame arrivée aussitôt relève la cible.
        Assert.False(tampon.Tirer(sortie));
        Assert.Equal(1, tampon.SousAlimentations);
        maintenant += 100;
        tampon.Deposer(3, Trame(3));
        Assert.Equal(3, tampon.CibleTrames);
        Assert.Equal(4, tampon.MaxTrames);

        // Trop-plein : au-delà du maximum, on revient à la cible en jetant les plus anciennes.
        for (uint s = 4; s <= 7; s++) tampon.Deposer(s, Trame(s));
        Assert.Equal(tampon.CibleTrames, tampon.Reserve);
        Assert.Equal(2, tampon.JeteesSurplus);
        Assert.True(tampon.Tirer(sortie));
        Assert.Equal(5f, sortie[^1]);
    }
}
