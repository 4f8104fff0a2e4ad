using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

/// <summary>Page courante du Salon.</summary>
public enum PageSalon { Accueil, Bibliotheque, Jeu }

/// <summary>Forme de l'écran.</summary>
public enum FormeSalon { Tele, Bureau, Tactile }
