namespace RalneRo.Host.Session.Interface;

/// <summary>Mode de l'hôte côté session, du plus embarqué au plus découplé.</summary>
public enum ModeApplication
{
    /// <summary>Une application, session liée au relais sortant.</summary>
    ToutEnUn,

    /// <summary>Agent permanent seul sur le poste, relais sortant embarqué.</summary>
    Agent,

    /// <summary>Application de pilotage seule, branchée par interface locale à un agent.</summary>
    Interface
}
