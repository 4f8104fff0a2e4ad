namespace RalneRo.Host.Session.Lanceur;

/// <summary>Port de réduction d'une jaquette à un format léger.</summary>
public interface IReductionJaquette
{
    /// <summary>Lit un fichier local et renvoie le format léger, nul en cas d'échec.</summary>
    byte[]? Reduire(string chemin);
}
