namespace RalneRo.Host.Session.Linux;
/// <summary>
/// Traduction des codes de touche virtuels (VK) reçus du contrôleur en keysyms X11.
/// Les lettres donnent leur keysym minuscule.
/// </summary>
internal static class ToucheX11
{
    /// <summary>
    /// Keysym X11 produit par la touche — 0 si aucun.
    /// </summary>
    public static nuint Keysym(int vk, bool azerty) => vk switch
    {
        >= 0x41 and <= 0x5A => (nuint)(vk + 32),             // A..Z → a..z
        >= 0x30 and <= 0x39 => (nuint)vk,                    // 0..9
        >= 0x60 and <= 0x69 => (nuint)(0xFFB0 + vk - 0x60),  // KP_0..KP_9
        >= 0x70 and <= 0x87 => (nuint)(0xFFBE + vk - 0x70),  // F1..F24

        0x08 => 0xFF08,                 // BackSpace
        0x09 => 0xFF09,                 // Tab
        0x0C => 0xFF0B,                 // Clear
        0x0D => 0xFF0D,                 // Return
        0x10 or 0xA0 => 0xFFE1,         // Shift_L
        0xA1 => 0xFFE2,                 // Shift_R
        0x11 or 0xA2 => 0xFFE3,         // Control_L
        0xA3 => 0xFFE4,                 // Control_R
        0x12 or 0xA4 => 0xFFE9,         // Alt_L
        0xA5 => 0xFE03,                 // ISO_Level3_Shift (AltGr)
        0x13 => 0xFF13,                 // Pause
        0x14 => 0xFFE5,                 // Caps_Lock
        0x1B => 0xFF1B,                 // Escape
        0x20 => 0x20,                   // space
        0x21 => 0xFF55,                 // Prior
        0x22 => 0xFF56,                 // Next
        0x23 => 0xFF57,                 // End
        0x24 => 0xFF50,                 // Home
        0x25 => 0xFF51,                 // Left
        0x26 => 0xFF52,                 // Up
        0x27 => 0xFF53,                 // Right
        0x28 => 0xFF54,                 // Down
        0x2C => 0xFF61,                 // Print
        0x2D => 0xFF63,                 // Insert
        0x2E => 0xFFFF,                 // Delete
        0x5B => 0xFFEB,                 // Super_L
        0x5C => 0xFFEC,                 // Super_R
        0x5D => 0xFF67,                 // Menu
        0x6A => 0xFFAA,                 // KP_Multiply
        0x6B => 0xFFAB,                 // KP_Add
        0x6C => 0xFFAC,                 // KP_Separator
        0x6D => 0xFFAD,                 // KP_Subtract
        0x6E => 0xFFAE,                 // KP_Decimal
        0x6F => 0xFFAF,                 // KP_Divide
        0x90 => 0xFF7F,                 // Num_Lock
        0x91 => 0xFF14,                 // Scroll_Lock
        0xAD => 0x1008FF12,             // XF86AudioMute
        0xAE => 0x1008FF11,             // XF86AudioLowerVolume
        0xAF => 0x1008FF13,             // XF86AudioRaiseVolume
        0xB0 => 0x1008FF17,             // XF86AudioNext
        0xB1 => 0x1008FF16,             // XF86AudioPrev
        0xB2 => 0x1008FF15,             // XF86AudioStop
        0xB3 => 0x1008FF14,             // XF86AudioPlay
        _ => azerty ? OemAzerty(vk) : OemQwerty(vk),
    };

    /// <summary>
    /// This is reached only for codes the main table does not map. The values are the ASCII or
    /// Latin-1 keysyms of the unshifted character printed on the key, so 186 gives 59 (;). Letters
    /// and digits already came from ranges, such as 0x41 giving 0x61 (a), 0x63 giving KP_3
    /// (0xFFB3), and 0x87 giving F24 (0xFFD5). The generic codes 0x10, 0x11 and 0x12 map to the
    /// left modifier, and 0xA5 maps to AltGr. Any other code gives 0, which AppliquerTouche drops
    /// without sending an event.
    /// </summary>
    private static nuint OemQwerty(int vk) => vk switch
    {
        186 => 59,  // ;
        187 => 61,
        188 => 44,
        189 => 45,
        190 => 46,
        191 => 47,
        192 => 96,  // `
        219 => 91,
        220 => 92,
        221 => 93,
        222 => 39,  // '
        226 => 60,  // <
        _ => 0,
    };

    // Touches OEM d'un clavier AZERTY.
    private static nuint OemAzerty(int vk) => vk switch
    {
        186 => 36,  // $
        187 => 61,
        188 => 44,  // ,
        190 => 59,  // ;
        191 => 58,  // :
        192 => 249, // ù
        219 => 41,  // )
        220 => 42,  // *
        221 => 0xFE52, // dead_circumflex
        222 => 178, // ²
        223 => 33,  // !
        226 => 60,  // <
        _ => 0,
    };
}
