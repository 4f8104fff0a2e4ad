using RalneRo.Protocol;
using Xunit;

namespace RalneRo.Tests.Protocol;

public class DataMessageTests
{
    /// <summary>Un message représentatif de chaque famille : entrées, vidéo/son, presse-papiers,
    /// fichiers, tunnels, manette, salon, mesure.</summary>
    public static TheoryData<DataMessage> Messages() => new()
    {
        new KeyMessage(65, true),
        new MouseButtonMessage(MouseButtonButton.Right, true),
        new SourisRelativeMessage(-3, 4),
        FrameMessage.Create(FrameFormat.H264, 1920, 1080, [0, 0, 0, 1, 0x65]),
        new AudioMessage(AudioCodec.Opus48kStereo20ms, 7, [1, 2, 3]),
        new VideoSettingsMessage((byte)ModeVideo.Ultra, 80, 60, 100, 50),
        new DesktopMessage(DesktopKind.Winlogon),
        new CurseurMessage(true),
        new FormeCurseurMessage(FormeCurseur.Main),
        new AudioEnableMessage(true),
        PressePapiersTexteMessage.Create("copié ✓"),
        AnnonceTransfertMessage.Create(9, ConflitFichier.GarderLesDeux, "C:/Dépôt", [new FichierTransfere("a/b.txt", 3, 1000)]),
        new MorceauTransfertMessage(9, 0, 0, CodageMorceau.Brut, 3, new byte[] { 1, 2, 3 }),
        EtatTransfertFichiersMessage.Saute(9, 1, "illisible"),
        new TunnelDonneesMessage(4, [9, 8, 7]),
        new ManetteMessage(1, true, BoutonManette.A | BoutonManette.Haut, 10, 20, -300, 300, 0, 1),
        new VibrationManetteMessage(1, 200, 100),
        RequeteSalonMessage.Lancer(3, "steam:570"),
        EtatSalonMessage.Create(3, EtatJeuSalon.Refuse, "", "Mode Salon désactivé"),
        new PingMessage(5, 123_456_789),
        new RapportReceptionMessage(60, 2, 35),
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Message_ecrit_puis_relu_a_l_identique(DataMessage message)
    {
        var octets = message.ToByteArray();

        Assert.Equal((byte)message.Type, octets[0]);
        Assert.True(DataMessage.TryRead(octets, out var lu));
        Assert.IsType(message.GetType(), lu);
        Assert.Equal(octets, lu.ToByteArray());
    }

    /// <summary>Trames que le contrôleur émet à la main (<c>EnvoyerDonnees</c>) : l'hôte doit les
    /// lire avec les classes du protocole.</summary>
    [Theory]
    [InlineData("100a00000014000000", typeof(MouseMoveMessage))]
    [InlineData("110201", typeof(MouseButtonMessage))]
    [InlineData("1288ffffff", typeof(MouseWheelMessage))]
    [InlineData("134100000001", typeof(KeyMessage))]
    [InlineData("14ff50ff64", typeof(VideoSettingsMessage))]
    [InlineData("1420503c643200", typeof(VideoSettingsMessage))]
    [InlineData("1501000000", typeof(SelectDisplayMessage))]
    [InlineData("16", typeof(SasMessage))]
    [InlineData("17", typeof(ReleaseAllMessage))]
    [InlineData("1801", typeof(AudioEnableMessage))]
    public void Trame_brute_du_controleur_lue_par_l_hote(string hex, Type attendu)
    {
        Assert.True(DataMessage.TryRead(Convert.FromHexString(hex), out var lu));
        Assert.IsType(attendu, lu);
    }

    [Theory]
    [InlineData("")]                          // vide
    [InlineData("c8")]                        // type inconnu
    [InlineData("27")]                        // 39 : trou de la table
    [InlineData("13410000")]                  // touche tronquée
    [InlineData("13410000000100")]            // touche avec un octet de trop
    [InlineData("0f02")]                      // curseur ni 0 ni 1
    [InlineData("1802")]                      // son ni 0 ni 1
    [InlineData("0309")]                      // bureau inconnu
    [InlineData("012000000000080400000001")]  // image de largeur nulle
    [InlineData("01200004000000000000")]      // image sans octet d'image
    [InlineData("1463503c64")]                // mode vidéo inconnu
    public void Message_mal_forme_refuse(string hex)
    {
        Assert.False(DataMessage.TryRead(Convert.FromHexString(hex), out var lu));
        Assert.Null(lu);
    }
}
