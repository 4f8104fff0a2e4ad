using Avalonia.Input;
using System.Net.Http;
using System.Net.WebSockets;

namespace RalneRo.Controller.Client.PressePapiers
{
    /// <summary>Contenu réel du presse-papiers côté contrôleur (pas juste un type MIME).</summary>
    public sealed record ImageCopiee(byte[] Png) : ContenuPressePapiers;
}
