using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalneRo.Host.Service;

/// <summary>
/// Serveur du tuyau SAS : reçoit le <c>S</c> de l'agent session et appelle
/// <c>sas.dll!SendSAS(FALSE)</c>.
///
/// <para>Réponse sur un octet : <c>A</c> = injecté, <c>E</c> = échec ou
/// requête invalide. Un échec de SendSAS est journalisé et n'arrête pas le
/// service.</para>
/// </summary>
public sealed class SasPipeServer : BackgroundService
{
    private readonly Microsoft.Extensions.Logging.ILogger<SasPipeServer> _logger;

    public SasPipeServer(Microsoft.Extensions.Logging.ILogger<SasPipeServer> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken st)
    {
        var securite = ConstruireSecurite();
        RegistreSas.ForcerGeneration(_logger);

        while (!st.IsCancellationRequested)
        {
            using var tuyau = CreerTuyau(SasIpc.NomTuyau, securite);
            try
            {
                await tuyau.WaitForConnectionAsync(st);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            await TraiterConnexionAsync(tuyau, st);
        }
    }

    private async Task TraiterConnexionAsync(NamedPipeServerStream tuyau, CancellationToken st)
    {
        var requete = new byte[1];
        var lu = await tuyau.ReadAsync(requete, st);
        if (lu != 1 || requete[0] != SasIpc.Requete)
        {
            await tuyau.WriteAsync(new[] { SasIpc.Refus }, st);
            _logger.LogWarning("Requête SAS invalide (octet 0x{Octet:X2}) refusée.", requete[0]);
            return;
        }

        var (ok, erreur) = SasNatif.Envoyer();
        await tuyau.WriteAsync(new[] { ok ? SasIpc.Accord : SasIpc.Refus }, st);
        if (ok)
        {
            _logger.LogInformation("SAS injecté (Ctrl+Alt+Suppr demandé par l'agent).");
        }
        else
        {
            _logger.LogWarning("SendSAS en échec : {Erreur}", erreur);
        }
    }

    internal static NamedPipeServerStream CreerTuyau(string nom, PipeSecurity securite)
        => NamedPipeServerStreamAcl.Create(
            nom,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 1,
            outBufferSize: 1,
            pipeSecurity: securite,
            inheritability: HandleInheritability.None,
            additionalAccessRights: default);

    internal static PipeSecurity ConstruireSecurite()
    {
        var securite = new PipeSecurity();
        securite.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        securite.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        securite.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        return securite;
    }
}
