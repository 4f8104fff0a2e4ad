namespace RalneRo.Host.Service;

/// <summary>
/// Échec de lancement de l'agent dans la session active, avec le code Win32
/// d'origine.
/// </summary>
public sealed class LancementAgentException : Exception
{
    public LancementAgentException(string message, int codeWin32 = 0)
        : base(message)
    {
        CodeWin32 = codeWin32;
    }

    public int CodeWin32 { get; }
}
