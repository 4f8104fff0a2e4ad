namespace RalneRo.Controller.Core.Session;

/// <summary>Codes de touches virtuelles Windows (VK_*) des combinaisons proposées.</summary>
public enum VirtualKey
{
    Tab = 0x09,
    Shift = 0x10,
    Control = 0x11,
    Menu = 0x12,
    Escape = 0x1B,
    D = 0x44,
    E = 0x45,
    I = 0x49,
    L = 0x4C,
    R = 0x52,
    LWin = 0x5B,
    F4 = 0x73,
}
