using System.Text.Json;

namespace RalneRo.Host.Session.Interface;

public sealed partial class HoteLocalTuyau
{
    /// <summary>
    /// Tient la connexion à l'agent : une session après l'autre, avec une attente qui
    /// double de <see cref="OptionsClientInterface.AttenteMin"/> à
    /// <see cref="OptionsClientInterface.AttenteMax"/> tant que l'agent reste injoignable.
    /// </summary>
    private async Task BoucleAsync(CancellationToken ct)
    {
        var attente = _options.AttenteMin;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (await SessionAsync(ct))
                    attente = _options.AttenteMin;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or HoteLocalException
                                           or OperationCanceledException or JsonException
                                           or LigneTropLongueException or UnauthorizedAccessException)
            {
                // Agent absent, en redémarrage ou muet : on réessaie plus tard.
            }

            try
            {
                await Task.Delay(attente, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            attente = TimeSpan.FromTicks(Math.Min(attente.Ticks * 2, _options.AttenteMax.Ticks));
        }
    }
}
