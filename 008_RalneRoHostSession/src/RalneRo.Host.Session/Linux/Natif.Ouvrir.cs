using System.Runtime.InteropServices;

namespace RalneRo.Host.Session.Linux;

internal static partial class Natif
{
    /// <summary><c>open</c> sans création ; -1 en échec (errno par <see cref="Marshal.GetLastPInvokeError"/>).</summary>
    [LibraryImport("libc", EntryPoint = "open", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int Ouvrir(string chemin, int drapeaux);
}
