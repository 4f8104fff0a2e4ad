using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using RalneRo.Controller.Client.PressePapiers;
using RalneRo.Host.Session.Lanceur;

namespace RalneRo.Host.Session.PressePapiers;

/// <summary>
/// Lecture du presse-papiers au nom de l'utilisateur de la session. Un agent lancé sous
/// SYSTEM ne voit pas le presse-papiers de l'utilisateur : il démarre ce même programme avec
/// <c>--lire-presse-papiers &lt;tuyau&gt;</c> sous le jeton de l'utilisateur
/// (<see cref="LancementUtilisateurWindows"/>) ; l'assistant lit le presse-papiers et
/// renvoie son contenu par le tuyau nommé, puis quitte.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LectureUtilisateur
{
    private static readonly TimeSpan DelaiAssistant = TimeSpan.FromSeconds(3);

    private static readonly Lazy<bool> Systeme = new(() =>
    {
        using WindowsIdentity identite = WindowsIdentity.GetCurrent();
        return identite.IsSystem;
    });

    /// <summary>Vrai si ce processus tourne sous le compte SYSTEM (agent lancé par le service).</summary>
    public static bool ProcessusSysteme => Systeme.Value;

    /// <summary>
    /// Côté assistant : lit le presse-papiers et écrit son contenu (JSON) dans le tuyau
    /// <paramref name="tuyau"/>. Code de sortie : 0 contenu envoyé, 1 tuyau injoignable,
    /// 2 presse-papiers illisible.
    /// </summary>
    public static int ExecuterAssistant(string tuyau)
    {
        LectureAssistant reponse;
        try
        {
            reponse = PressePapiersWindows.LireIci() switch
            {
                TexteCopie texte => new LectureAssistant(texte.Valeur, null),
                FichiersCopies fichiers => new LectureAssistant(null, fichiers.Chemins),
                _ => new LectureAssistant(null, null),
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 2;
        }
        try
        {
            using NamedPipeClientStream client = new(".", tuyau, PipeDirection.Out);
            client.Connect(DelaiAssistant);
            JsonSerializer.Serialize(client, reponse);
            client.Flush();
            return 0;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Côté agent : lance l'assistant dans la session de l'utilisateur et attend sa réponse ;
    /// lève si l'assistant ne répond pas (le surveillant réessaie au tour suivant).
    /// </summary>
    internal static ContenuPressePapiers? Lire()
    {
        string nom = "RalneRo.PressePapiers." + Guid.NewGuid().ToString("N");
        using NamedPipeServerStream serveur = NamedPipeServerStreamAcl.Create(nom, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, InstanceUnique.ConstruireSecurite());
        string programme = Environment.ProcessPath ?? throw new InvalidOperationException("chemin du programme introuvable");
        if (!LancementUtilisateurWindows.Instance.Lancer(
                new LancementProgramme(programme, "--lire-presse-papiers " + nom), out string erreur))
            throw new InvalidOperationException("assistant du presse-papiers non lancé : " + erreur);

        using CancellationTokenSource delai = new(DelaiAssistant);
        serveur.WaitForConnectionAsync(delai.Token).GetAwaiter().GetResult();
        LectureAssistant? reponse = JsonSerializer.Deserialize<LectureAssistant>(serveur);
        return reponse switch
        {
            { Fichiers: { Count: > 0 } fichiers } => new FichiersCopies(fichiers),
            { Texte: { } texte } => new TexteCopie(texte),
            _ => null,
        };
    }

    /// <summary>Ce que l'assistant renvoie : du texte, ou des chemins de fichiers.</summary>
    private sealed record LectureAssistant(string? Texte, IReadOnlyList<string>? Fichiers);
}
