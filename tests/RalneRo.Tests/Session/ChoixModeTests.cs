using Xunit;
using RalneRo.Host.Session.Interface;

namespace RalneRo.Tests.Session;

/// <summary>Le mode de l'application : l'argument, sinon le choix enregistré, sinon tout en un.</summary>
public sealed class ChoixModeTests
{
    [Theory]
    [InlineData(new string[0], null, ModeApplication.ToutEnUn)]
    [InlineData(new[] { "--interface" }, null, ModeApplication.Interface)]
    [InlineData(new[] { "--agent" }, null, ModeApplication.Agent)]
    [InlineData(new[] { "--interface-et-agent" }, null, ModeApplication.ToutEnUn)]
    [InlineData(new[] { "--salon" }, "agent\n", ModeApplication.Agent)]
    [InlineData(new[] { "--INTERFACE" }, "agent", ModeApplication.Interface)]
    [InlineData(new string[0], "inconnu", ModeApplication.ToutEnUn)]
    public void Choisir(string[] args, string? enregistre, ModeApplication attendu)
    {
        var dossier = Directory.CreateTempSubdirectory("ralnero-mode-").FullName;
        if (enregistre is not null)
            File.WriteAllText(Path.Combine(dossier, ChoixMode.NomFichier), enregistre);

        Assert.Equal(attendu, ChoixMode.Choisir(args, dossier));
    }

    [Theory]
    [InlineData(new[] { "--interface", "--silencieux", "--pid", "4242" }, true, 4242)]
    [InlineData(new[] { "--interface", "--pid", "-3" }, false, null)]
    [InlineData(new[] { "--pid" }, false, null)]
    public void DemarrageReduitEtPidRemplace(string[] args, bool reduit, int? pid)
    {
        Assert.Equal(reduit, ChoixMode.DemarrageReduit(args));
        Assert.Equal(pid, ChoixMode.PidRemplace(args));
    }
}
