using System;

namespace RalneRo.Host.Service.Gpu;

using DRIVER_PROFILE_HANDLE = nint;

/// <summary>
/// Les opérations sur la base des profils de pilote dont <see cref="ProfilGpu"/> a besoin —
/// interface pour être testable sans pilote ni GPU. <see cref="BaseProfilsNvidia"/> est
/// l'implémentation réelle.
/// </summary>
public interface IBaseProfilsGpu : IDisposable
{
  /// <summary>Profil lié à une application par son exécutable, null si aucun.</summary>
  DRIVER_PROFILE_HANDLE? TrouverApplication(string executable);

  /// <summary>Profil nommé, null s'il n'existe pas.</summary>
  DRIVER_PROFILE_HANDLE? TrouverProfil(string nom);

  /// <summary>Profil créé.</summary>
  DRIVER_PROFILE_HANDLE CreerProfil(string nom);

  /// <summary>Lie une application, par son exécutable, au profil.</summary>
  void AjouterApplication(DRIVER_PROFILE_HANDLE profil, string executable);

  /// <summary>Réglage d'id donné ; null s'il n'est pas défini dans ce profil.</summary>
  ReglageGpu? LireReglage(DRIVER_PROFILE_HANDLE profil, uint reglage);
  /// <summary>
  /// Sets the setting with this id to valeur in this profile; the write counterpart of LireReglage.
  /// </summary>
  void EcrireReglage(DRIVER_PROFILE_HANDLE profil, uint reglage, uint valeur);
  /// <summary>
  /// After removal, LireReglage returns null for this id in this profile.
  /// </summary>
  void SupprimerReglage(DRIVER_PROFILE_HANDLE profil, uint reglage);
  /// <summary>
  /// Deletes the whole profile designated by the handle.
  /// </summary>
  void SupprimerProfil(DRIVER_PROFILE_HANDLE profil);

  /// <summary>Enregistre la base.</summary>
  void Enregistrer();
}
