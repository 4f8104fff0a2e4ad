using System.Reflection;
using RalneRo.Host.Session.Streaming;

namespace RalneRo.Host.Session;

/// <summary>Version de l'application, relue de son propre assemblage.</summary>
public static class VersionApplication
{
    /// <summary>Majeur.mineur.build (la version de l'agent, <see cref="VersionAgent"/>).</summary>
    public static string Courte => VersionAgent.Courante;

    /// <summary>Version informative complète (avec l'empreinte de construction s'il y en a une).</summary>
    public static string Complete { get; } =
        typeof(VersionApplication).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Courte;
}
