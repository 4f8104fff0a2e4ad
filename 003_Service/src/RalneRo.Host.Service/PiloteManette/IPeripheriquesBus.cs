using System.Collections.Generic;

namespace RalneRo.Host.Service.PiloteManette;

/// <summary>
/// Énumération des périphériques du bus et opérations de pilote, derrière une interface.
/// </summary>
public interface IPeripheriquesBus
{
  /// <summary>Liste les périphériques du bus.</summary>
  IReadOnlyList<NoeudBus> Lister();

  /// <summary>Crée un périphérique du bus.</summary>
  string Creer();

  /// <summary>Ajoute le pilote au magasin.</summary>
  string AjouterAuMagasin(string cheminInf);

  /// <summary>Installe le pilote.</summary>
  bool InstallerPilote(string cheminInf);

  /// <summary>
  /// Removes the bus device identified by this instance.
  /// </summary>
  void Supprimer(string instance);
  /// <summary>
  /// Removes the driver package from the store; the reverse of AjouterAuMagasin.
  /// </summary>
  void RetirerDuMagasin(string infOem);
}
