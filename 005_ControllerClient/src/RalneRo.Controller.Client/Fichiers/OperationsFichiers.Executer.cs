namespace RalneRo.Controller.Client.Fichiers;

public static partial class OperationsFichiers
{
    /// <summary>Exécute une opération sur <paramref name="chemin"/> : toute erreur d'accès au
    /// système de fichiers ressort en <see cref="IOException"/> au motif lisible
    /// (<see cref="MotifLisible"/>).</summary>
    private static T Executer<T>(string chemin, Func<T> operation)
    {
        try
        {
            return operation();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            throw new IOException(MotifLisible(ex, chemin), ex);
        }
    }
}
