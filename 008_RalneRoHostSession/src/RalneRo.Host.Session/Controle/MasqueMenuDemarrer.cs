using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Host.Session.Input;

namespace RalneRo.Host.Session.Controle;

/// <summary>
/// Masque du menu Démarrer de Windows : injecte un appui puis un relâchement de la
/// touche virtuelle 232 (0xE8), non assignée, marqués comme entrées injectées.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MasqueMenuDemarrer
{
    // Touche virtuelle 232 : non assignée.
    public const ushort VkMasque = 0xE8;

    private const uint InputClavier = 1;
    private const uint ToucheRelachee = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nombre, Input[] entrees, int taille);

    public static bool Injecter()
    {
        // Press and release go in one call, so the key is not left held down.
        Input[] sequence = [Clavier(VkMasque, 0), Clavier(VkMasque, ToucheRelachee)];
        // SendInput returns how many events it inserted; fewer than two counts as failure.
        return SendInput((uint)sequence.Length, sequence, Marshal.SizeOf<Input>()) == sequence.Length;
    }

    private static Input Clavier(ushort vk, uint drapeaux) => new()
    {
        Type = InputClavier,
        U = new Union
        {
            Clavier = new EntreeClavier { Vk = vk, Drapeaux = drapeaux, Extra = MarqueInjection.Pointeur },
        },
    };

    // Définitions complètes de l'union SendInput : la taille de la structure doit
    // correspondre à INPUT sinon SendInput échoue (erreur 87).
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public Union U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct Union
    {
        /// <summary>
        /// Never written, but it is the largest member and sets the size of Input.
        /// </summary>
        [FieldOffset(0)] public EntreeSouris Souris;
        [FieldOffset(0)] public EntreeClavier Clavier;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EntreeSouris
    {
        public int Dx, Dy;
        public uint Donnees, Drapeaux, Heure;
        /// <summary>
        /// nint keeps Extra pointer-sized, so the layout holds in both 32- and 64-bit processes.
        /// </summary>
        public nint Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EntreeClavier
    {
        public ushort Vk, CodeBalayage;
        public uint Drapeaux, Heure;
        public nint Extra;
    }
}
