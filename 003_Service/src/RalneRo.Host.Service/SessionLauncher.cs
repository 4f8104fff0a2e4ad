using System;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RalneRo.Host.Service;

/// <summary>
/// Propriétaire d'un processus.
/// </summary>
internal enum ProprietaireProcessus { Systeme, Utilisateur, Illisible }

/// <summary>
/// Démarre l'agent utilisateur dans une session.
/// </summary>
public interface ISessionLauncher : IDisposable
{
  /// <summary>
  /// Démarre l'agent dans la session ; rend l'identifiant du processus.
  /// </summary>
  int DemarrerAgent(int sessionId, string cheminAgent, string? arguments = null);

}
