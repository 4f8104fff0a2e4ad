namespace RalneRo.Controller.Core.Salon
{
    /// <summary>
    /// Commande abstraite issue d'une source d'entrée. Plusieurs sources produisent la
    /// même commande (flèche haut = Haut), ce qui rend chaque action atteignable de façon
    /// homogène à la main et à la manette.
    /// </summary>
    public enum CommandeSalon
    {
        /// <summary>Flèche du haut, ou point cardinal haut de la manette numérique (D-pad).</summary>
        Haut,
        /// <summary>Flèche du bas, ou point cardinal bas de la manette numérique (D-pad).</summary>
        Bas,
        /// <summary>Flèche de gauche, ou point cardinal gauche de la manette numérique.</summary>
        Gauche,
        /// <summary>Flèche de droite, ou point cardinal droit de la manette numérique.</summary>
        Droite,
        /// <summary>Entrée, ou bouton A : confirme la sélection.</summary>
        Valider,
        /// <summary>Remonte d'un niveau de navigation intra-Salon, jamais hors du Salon.</summary>
        Retour,
        /// <summary>Bouton X : action contextuelle de la surface courante.</summary>
        Action,
        /// <summary>Bouton Y : secondaire contextuelle.</summary>
        Option,
        /// <summary>Bouton LB : changement de rangee sur la bibliotheque.</summary>
        PagePrecedente,
        /// <summary>Bouton RB : changement de rangee sur la bibliotheque.</summary>
        PageSuivante,
        /// <summary>Bouton Guide : aller au Multitache.</summary>
        Guide,
    }

    /// <summary>Direction de déplacement du focus dans une surface du Salon.</summary>
    public enum DirectionNavigation { Haut, Bas, Gauche, Droite }

    /// <summary>Ordre d'affichage de la bibliothèque.</summary>
    public enum TriBibliotheque { Recents, Alphabetique, ParSource }
}
