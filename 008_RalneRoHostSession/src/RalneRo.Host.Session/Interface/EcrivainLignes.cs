using System.Text.Json;

namespace RalneRo.Host.Session.Interface;

/// <summary>
/// Écrit les messages du canal local, un objet JSON par ligne. Les écritures de
/// plusieurs fils (réponses et notifications) ne s'entrelacent pas.
/// </summary>
public sealed class EcrivainLignes(Stream flux) : IDisposable
{
    private readonly SemaphoreSlim _verrou = new(1, 1);

    /// <exception cref="LigneTropLongueException">Message au-delà de <see cref="ContratInterface.TailleMaxLigne"/> ; rien n'est écrit.</exception>
    public async Task EcrireAsync(MessageInterface message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(message, ContratInterface.Json);
        if (json.Length > ContratInterface.TailleMaxLigne)
            throw new LigneTropLongueException(
                $"Message « {message.T} » de {json.Length} octets, au-delà des {ContratInterface.TailleMaxLigne} permis sur le canal local.");

        byte[] ligne = new byte[json.Length + 1];
        json.CopyTo(ligne, 0);
        ligne[^1] = (byte)'\n';
        await _verrou.WaitAsync(ct);
        try
        {
            await flux.WriteAsync(ligne, ct);
            await flux.FlushAsync(ct);
        }
        finally
        {
            _verrou.Release();
        }
    }

    public void Dispose() => _verrou.Dispose();
}
