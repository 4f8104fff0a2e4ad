using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using RalneRo.Protocol.MiseAJour;

namespace RalneRo.Host.Service.MiseAJour;

/// <summary>
/// Le MSI n'est lancé qu'après ces contrôles locaux : dossier protégé, téléchargement complet, puis
/// empreinte et taille recalculées sur place par rapport au manifeste signé.
/// </summary>
internal sealed class InstallateurMsi(HttpClient http, string dossierEtat)
{
    public const string NomDossier = "maj";

    private string Dossier => Path.Combine(dossierEtat, NomDossier);

    /// <summary>Journal msiexec, dans le dossier d'état du service.</summary>
    public string Journal => Path.Combine(dossierEtat, "maj-install.log");

    /// <summary>Architecture du processus du service, au format du manifeste.</summary>
    public static string? Architecture() => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => null,
    };

    /// <summary>Les installeurs d'une version stoppée ne sont pas rejoués : on repart du dossier vide.</summary>
    public void Purger()
    {
        // Failures are ignored because PreparerDossierProtege deletes the directory again before
        // any download.
        try
        {
            if (Directory.Exists(Dossier))
            {
                Directory.Delete(Dossier, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // un téléchargement va suivre et recréera ou remplacera
        }
    }

    /// <returns>Chemin du fichier installeur, une fois contrôlé.</returns>
    public async Task<string> TelechargerAsync(Uri serveur, string version, FichierMiseAJour fichier, CancellationToken ct)
    {
        string repertoire = PreparerDossierProtege();
        string chemin = Path.Combine(repertoire, fichier.Nom);
        Uri url = new(serveur, RoutesMiseAJour.Fichier(version, fichier.Nom));

        using HttpResponseMessage reponse = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!reponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Téléchargement refusé par le serveur (HTTP {(int)reponse.StatusCode}).");
        }

        // The body is read as a stream, so an oversized installer is rejected without buffering it
        // all.
        await using Stream source = await reponse.Content.ReadAsStreamAsync(ct);
        // CreateNew fails if the file already exists, and the directory was just recreated empty,
        // so nothing else should be there.
        await using FileStream cible = new(chemin, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        using IncrementalHash empreinte = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] tampon = new byte[81920];
        long total = 0;
        int lu;
        while ((lu = await source.ReadAsync(tampon, ct)) > 0)
        {
            total += lu;
            // This is checked before hashing and writing, so bytes beyond the announced size never
            // reach the disk.
            if (total > fichier.Taille)
            {
                // plus gros qu'annoncé : inutile d'aller au bout
                throw new InvalidOperationException("Installeur plus gros qu'annoncé par le manifeste signé.");
            }
            empreinte.AppendData(tampon, 0, lu);
            await cible.WriteAsync(tampon.AsMemory(0, lu), ct);
        }

        string sha = Convert.ToHexStringLower(empreinte.GetHashAndReset());
        // A short download gets through the loop and is caught here by the size check. The hash is
        // lowercase hex, so the manifest's Sha256 must also be lowercase for this ordinal
        // comparison to match.
        if (total != fichier.Taille || sha != fichier.Sha256)
        {
            // délibérément générique
            throw new InvalidOperationException("Empreinte de l'installeur différente du manifeste signé : installation refusée.");
        }

        return chemin;
    }

    /// <summary>
    /// Démarrage sans attente : l'appelant n'a plus qu'à regarder le remplacement des fichiers puis
    /// l'état de sortie du MSI.
    /// </summary>
    /// <remarks>
    /// Arguments passés un à un par <c>ArgumentList</c>, sans ligne de commande jointe à la main.
    /// Le journal MSI tombe dans le dossier d'état du service.
    /// </remarks>
    public Process Lancer(string chemin)
    {
        // This uses the full path under the system directory rather than a search through PATH.
        ProcessStartInfo demarrage = new(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // /qn runs without any UI, /norestart prevents a machine restart, and /l*v writes a
        // verbose log to Journal.
        foreach (string argument in (string[])["/i", chemin, "/qn", "/norestart", "/l*v", Journal])
        {
            demarrage.ArgumentList.Add(argument);
        }

        return Process.Start(demarrage) ?? throw new InvalidOperationException("msiexec n'a pas démarré.");
    }

    /// <summary>
    /// Sous le dossier d'état, recréé vide, réservé au système et aux administrateurs ; refusé s'il
    /// est un point de réanalyse ou appartient à un autre compte.
    /// </summary>
    /// <remarks>
    /// Créé explicitement avec des listes d'accès protégées : un dossier créé sans elles hériterait
    /// des droits du dossier d'état.
    /// </remarks>
    private string PreparerDossierProtege()
    {
        string repertoire = Dossier;
        if (Directory.Exists(repertoire))
        {
            // It is deleted first because the protected access list below is applied only when the
            // directory is created, so an existing directory would keep its old rights.
            Directory.Delete(repertoire, recursive: true);
        }

        SecurityIdentifier systeme = new(WellKnownSidType.LocalSystemSid, domainSid: null);
        SecurityIdentifier administrateurs = new(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);
        DirectorySecurity acces = new();
        acces.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (SecurityIdentifier trustee in (SecurityIdentifier[])
        [
            systeme,
            administrateurs,
        ])
        {
            acces.AddAccessRule(new FileSystemAccessRule(
                trustee,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        DirectoryInfo info = new(repertoire);
        info.Create(acces);
        // Refresh so the attributes and owner are read from the directory just created, not from
        // cached state.
        info.Refresh();
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || info.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier is not { } proprietaire
            || (proprietaire != systeme && proprietaire != administrateurs))
        {
            throw new InvalidOperationException("Dossier de téléchargement détourné : installation refusée.");
        }

        return repertoire;
    }
}
