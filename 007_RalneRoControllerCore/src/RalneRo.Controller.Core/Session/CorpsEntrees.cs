using System;
using System.Buffers.Binary;

namespace RalneRo.Controller.Core.Session;

/// <summary>Corps des messages d'entrée hôte (protocole §6.2) : touche = code VK int32 LE puis état.</summary>
public static class CorpsEntrees
{
    public static byte[] Touche(int vk, bool enfonce)
    {
        var corps = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(corps.AsSpan(0, 4), vk);
        corps[4] = (byte)(enfonce ? 1 : 0);
        return corps;
    }
}
