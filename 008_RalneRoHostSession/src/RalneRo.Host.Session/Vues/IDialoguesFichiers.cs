namespace RalneRo.Host.Session.Vues;

/// <summary>Port des dialogues de saisie et de confirmation de la section Fichiers, sans dépendance des contrôles Avalonia du serveur.</summary>
public interface IDialoguesFichiers
{
    /// <summary>Saisie d'un nom de fichier, null si annulée.</summary>
    Task<string?> SaisirAsync(string titre, string message, string valeur, string bouton);

    /// <summary>Confirmation d'une opération, faux en cas d'annulation.</summary>
    Task<bool> ConfirmerAsync(string titre, string message, string bouton, bool danger);

    /// <summary>Signalement d'un échec.</summary>
    void Signaler(string message, bool alerte = true);
}
