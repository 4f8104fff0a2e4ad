using Xunit;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Protocol;

namespace RalneRo.Tests.Client;

public sealed class PressePapiersTests : IDisposable
{
    private sealed class Depot : IDepotPressePapiers
    {
        public BlockingCollection<object> Deposes { get; } = [];
        public void DeposerTexte(string texte) => Deposes.Add(texte);
        public void DeposerFichiers(IReadOnlyList<string> chemins) => Deposes.Add(chemins);
    }

    private readonly string _racine = Directory.CreateTempSubdirectory("ralnero-pp-").FullName;
    private readonly Depot _depotHote = new();
    private readonly SessionPressePapiers _controleur;
    private readonly SessionPressePapiers _hote;

    public PressePapiersTests()
    {
        SessionPressePapiers? controleur = null;
        SessionPressePapiers? hote = null;
        _controleur = controleur = new SessionPressePapiers(m => hote!.Recevoir(Transit(m)), new Depot(),
            Path.Combine(_racine, "reception-controleur"), NullLogger.Instance);
        _hote = hote = new SessionPressePapiers(m => controleur.Recevoir(Transit(m)), _depotHote,
            Path.Combine(_racine, "reception-hote"), NullLogger.Instance);
    }

    private static DataMessage Transit(DataMessage message) =>
        DataMessage.TryRead(message.ToByteArray(), out var lu) ? lu : throw new InvalidDataException(message.Type.ToString());

    private object Depose() =>
        _depotHote.Deposes.TryTake(out var depose, TimeSpan.FromSeconds(15)) ? depose : throw new TimeoutException();

    [Fact]
    public void Le_texte_copie_est_depose_chez_l_autre_poste()
    {
        _controleur.Partager(new TexteCopie("Bonjour, l'hôte !"));

        Assert.Equal("Bonjour, l'hôte !", Depose());
    }

    [Fact]
    public void Un_fichier_copie_est_recu_entier_et_depose_chez_l_autre_poste()
    {
        var contenu = new byte[3 * 1024 * 1024 + 17];
        new Random(5).NextBytes(contenu);
        var source = Path.Combine(_racine, "image.bin");
        File.WriteAllBytes(source, contenu);
        var suivi = new ConcurrentQueue<ProgressionCopie>();
        _controleur.Progression += suivi.Enqueue;

        _controleur.Partager(new FichiersCopies([source]));

        var recu = Assert.Single(Assert.IsAssignableFrom<IReadOnlyList<string>>(Depose()));
        Assert.Equal("image.bin", Path.GetFileName(recu));
        Assert.Equal(contenu, File.ReadAllBytes(recu));
        SpinWait.SpinUntil(() => suivi.Any(p => p.Etat == EtatCopie.Termine), TimeSpan.FromSeconds(5));
        Assert.Contains(suivi, p => p.Etat == EtatCopie.Termine && p.Sens == SensCopie.Envoi);
    }

    public void Dispose()
    {
        _controleur.Dispose();
        _hote.Dispose();
        Directory.Delete(_racine, true);
    }
}
