namespace RalneRo.Host.Session.Attache;

public sealed partial class AttacheRelais
{
    /// <summary>Agent d'une session secondaire : il suit l'attache choisie par l'agent console.</summary>
    private bool EstSecondaire => _session is not null;
}
