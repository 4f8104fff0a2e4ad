using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalneRo.Host.Service.MiseAJour;
using RalneRo.Protocol;

namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Applique ou retire le profil de performance NVIDIA selon l'état voulu, et publie son état.
/// </summary>
public sealed class ServiceProfilGpu(ILogger<ServiceProfilGpu> logger) : BackgroundService
{
  /// <summary>Cadence de scrutation de l'état souhaité (accessible aux tests).</summary>
  public static readonly TimeSpan PeriodeScrutation = TimeSpan.FromSeconds(10);

  /// <summary>Intervalle entre deux vérifications du profil encore en place.</summary>
  public static readonly TimeSpan PeriodeReverification = TimeSpan.FromMinutes(30);

  /// <summary>
  /// Web defaults give camelCase property names in gpu.json.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
  private readonly ILogger<ServiceProfilGpu> _logger = logger;
  private readonly string _dossier = ServiceMiseAJour.DossierEtat();

  /// <inheritdoc />
  protected override async Task ExecuteAsync(CancellationToken st)
  {
    // Null never equals a bool, so the first pass always runs Executer. MinValue for prochaine
    // forces it as well.
    bool? applique = null;
    string? dernierePhase = null;
    DateTime prochaine = DateTime.MinValue;
    try
    {
      while (!st.IsCancellationRequested)
      {
        var voulu = OptimisationVoulue(_dossier);
        // Runs again when the intention changes, or every 30 minutes to check the profile is still
        // in place. Otherwise the loop only reads state.json every 10 seconds.
        if (voulu != applique || DateTime.UtcNow >= prochaine)
        {
          // The token only stops the task from starting. An Executer already running is not
          // interrupted.
          var etat = await Task.Run(
            () => Executer(voulu, _dossier, BaseProfilsNvidia.Ouvrir), st);
          Publier(etat);
          // gpu.json is rewritten on every run, but a log line is written only when the phase
          // changes.
          if (etat.Phase != dernierePhase)
          {
            _logger.LogInformation(
              "Profil GPU NVIDIA : {Phase} — {Message}", etat.Phase, etat.Message);
            dernierePhase = etat.Phase;
          }
          // This is set even after an error, so a failure is retried only when the intention
          // changes or at the next recheck.
          applique = voulu;
          prochaine = DateTime.UtcNow + PeriodeReverification;
        }
        // On stop, the delay throws OperationCanceledException, which the catch below absorbs.
        await Task.Delay(PeriodeScrutation, st);
      }
    }
    catch (OperationCanceledException)
    {
      // Arrêt du service.
    }
  }

  /// <summary>
  /// Applique ou retire le profil selon l'état voulu (testable : <paramref name="ouvrir"/>
  /// instancie la base du pilote — null en l'absence de pilote NVIDIA).
  /// </summary>
  public static EtatProfilGpu Executer(
    bool voulu, string dossier, Func<IBaseProfilsGpu?> ouvrir)
  {
    var maintenant = DateTime.UtcNow;
    var memoireChemin = Path.Combine(dossier, "gpu-nvidia.json");
    try
    {
      using var baseProfils = ouvrir();
      if (baseProfils is null)
        return new EtatProfilGpu
        {
          Phase = voulu ? "sans-nvidia" : "desactive",
          Message = voulu
            ? "Aucun pilote NVIDIA sur ce poste : rien à optimiser."
            : "Optimisation du GPU NVIDIA désactivée.",
          VerifieLe = maintenant,
        };
      var memoire = MemoireProfilGpu.Lire(memoireChemin);
      var etat = voulu
        ? ProfilGpu.Appliquer(baseProfils, memoire, maintenant)
        : ProfilGpu.Retirer(baseProfils, memoire, maintenant);
      // The memory is written only if Appliquer or Retirer returned. If they throw, the file stays
      // as it was read.
      memoire.Ecrire(memoireChemin);
      return etat;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      // Every failure except out-of-memory ends here as phase "erreur", so the service loop keeps
      // running.
      var message = ex is ExceptionNvApi { PrivilegeInsuffisant: true }
        ? "Le pilote NVIDIA exige les droits administrateur (service RalneRo absent ou lancé hors SYSTEM)."
        : "Le pilote NVIDIA a refusé : " + ex.Message;
      return new EtatProfilGpu
      { Phase = "erreur", Message = message, VerifieLe = maintenant };
    }
  }

  /// <summary>
  /// Lit l'intention partagée avec l'agent : <c>state.json</c> peut demander la désactivation
  /// (section <c>optimisationGpu</c>) ; voulue sauf si elle vaut false. Fichier illisible →
  /// voulue (le défaut FENLEREN).
  /// </summary>
  internal static bool OptimisationVoulue(string dossier)
  {
    try
    {
      using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dossier, "state.json")));
      // Only a JSON false disables. A missing property, null, the string "false" or any other
      // value means wanted.
      return !(document.RootElement.TryGetProperty("optimisationGpu", out var voulue)
        && voulue.ValueKind == JsonValueKind.False);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
      // A missing state.json is an IOException, so it also counts as wanted.
      return true;
    }
  }

  private void Publier(EtatProfilGpu etat)
  {
    try
    {
      Directory.CreateDirectory(_dossier);
      var destination = Path.Combine(_dossier, "gpu.json");
      // Writing to .tmp and then moving it keeps readers of gpu.json from seeing a half-written
      // file.
      var provisoire = destination + ".tmp";
      File.WriteAllBytes(provisoire, JsonSerializer.SerializeToUtf8Bytes(etat, Json));
      File.Move(provisoire, destination, overwrite: true);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // This is only logged. The next publication happens at the next run.
      _logger.LogWarning("État du profil GPU non publié : {Message}", ex.Message);
    }
  }
}
