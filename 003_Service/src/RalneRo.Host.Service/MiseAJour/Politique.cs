using RalneRo.Protocol;

namespace RalneRo.Host.Service.MiseAJour;

/// <summary>Ce que le service doit faire d'une mise à jour disponible, au vu de la politique.</summary>
internal enum ActionMiseAJour { Rien, Proposer, Attendre, Bloquer, Installer }
