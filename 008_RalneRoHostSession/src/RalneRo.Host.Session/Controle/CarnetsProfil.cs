namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Fiche du carnet : identifiant de la machine, nom affiché, mot de passe
/// et choix de le mémoriser.
/// </summary>
public readonly record struct CarnetFiche(string MachineId, string Nom, string MotDePasse, bool Memoriser);
