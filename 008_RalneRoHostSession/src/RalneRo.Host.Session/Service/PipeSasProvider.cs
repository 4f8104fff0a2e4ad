using System.IO.Pipes;

namespace RalneRo.Host.Session.Service;

/// <summary>
/// Envoi de SAS par <b>tuyau nommé</b> vers le service natif RalneRo (SYSTEM).
/// Délai borné (3 s : le host n'attend pas indéfiniment le Secure Desktop), puis
/// « pas de signal » — jamais de SAS silencieux à la place du signal attendu.
/// </summary>
public sealed class PipeSasProvider : ISasProvider
{
    /// <summary>Délai maximal d'échange avec le service.</summary>
    public static readonly TimeSpan Delai = TimeSpan.FromSeconds(3);

    private const byte OCTET_SAS = SasIpc.Requete;
    private const byte ACCUS_OK = SasIpc.Accord;
    private const byte ACCUS_ECHEC = SasIpc.Refus;

    private readonly string _nomTuyau;

    public PipeSasProvider(string nomTuyau = "RalneRo.Sas")
    {
        _nomTuyau = nomTuyau;
    }

    public async Task<string?> EnvoyerSasAsync(CancellationToken ct)
    {
        try {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(Delai);
            using var tuyau = new NamedPipeClientStream(".", _nomTuyau, PipeDirection.InOut, PipeOptions.Asynchronous);
            await tuyau.ConnectAsync(delai.Token);
            await tuyau.WriteAsync(new byte[] { OCTET_SAS }, delai.Token);
            var accus = new byte[1];
            int lus = await tuyau.ReadAsync(accus, delai.Token);
            return lus != 1
                ? "Le service RalneRo a fermé le tuyau sans répondre."
                : accus[0] switch {
                    ACCUS_OK => null,
                    ACCUS_ECHEC => "Le service RalneRo a refusé l'injection du SAS.",
                    _ => "Réponse inattendue du service RalneRo."
                };
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch (OperationCanceledException) {
            return "Le service RalneRo n'a pas répondu à temps pour le SAS.";
        } catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) {
            // Service absent : message propre plutôt que détail de tuyau.
            return "Service RalneRo indisponible (SAS impossible sans lui) : " + ex.Message;
        }
    }
}
