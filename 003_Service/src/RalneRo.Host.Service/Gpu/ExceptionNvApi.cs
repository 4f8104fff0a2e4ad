namespace RalneRo.Host.Service.Gpu;

/// <summary>
/// Échec d'un appel à l'API des profils du pilote NVIDIA, avec son code NVAPI.
/// </summary>
public sealed class ExceptionNvApi(string fonction, int code, string? message)
    : Exception($"NvAPI {fonction} a échoué ({code}{(message is null ? "" : $" : {message}")}).")
{
    public int Code { get; } = code;

    /// <summary>
    /// True only when NVAPI returned the code that BaseProfilsNvidia defines for insufficient
    /// privilege.
    /// </summary>
    public bool PrivilegeInsuffisant => Code == BaseProfilsNvidia.PrivilegeInsuffisant;
}
