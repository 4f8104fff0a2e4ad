/*
 * Reports one fixed desktop: the kind is always Default and the generation stays 0. Change
 * subscribers are discarded, Demarrer and Dispose do nothing, and thread grants always succeed.
 */
using RalneRo.Host.Session.Bureau;
using RalneRo.Protocol;

namespace RalneRo.Host.Session.Linux;

/// <summary>Implémentation sous Linux : bureau constant, aucun thread privilégié.</summary>
internal sealed class BureauUnique : IBureauSuivi
{
    public DesktopKind Courant => DesktopKind.Default;

    public long Generation => 0;

    public event Action<DesktopKind> Changement
    {
        add
        {
        }

        remove
        {
        }
    }

    public void Demarrer()
    {
    }

    public bool AccorderThread() => true;

    public void Dispose()
    {
    }
}
