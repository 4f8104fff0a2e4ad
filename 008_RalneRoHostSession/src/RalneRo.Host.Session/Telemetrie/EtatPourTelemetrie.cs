namespace RalneRo.Host.Session.Telemetrie;

/// <summary>L'état de l'hôte pour la télémétrie : le nombre de contrôleurs
/// connectés et la connexion au relais.</summary>
internal readonly record struct EtatPourTelemetrie(int Controleurs, bool RelaisConnecte);
