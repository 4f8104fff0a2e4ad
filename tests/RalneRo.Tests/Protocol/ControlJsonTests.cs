using System.Text.Json;
using RalneRo.Protocol;
using RalneRo.Protocol.Control;
using Xunit;

namespace RalneRo.Tests.Protocol;

public class ControlJsonTests
{
    public static TheoryData<ControlMessage> Messages() => new()
    {
        new HelloAgentMessage
        {
            MachineId = "123456789", MachineKey = "Y2xl", Name = "Poste", Version = "1.0.0", Os = "linux",
            Codecs = ["h264", "jpeg"], Monitors = [new MonitorInfo(0, 0, 0, 1920, 1080, true)], BinaryRouting = true,
        },
        new HelloControllerMessage { User = "alice" },
        new HelloOkMessage { MachineId = "123456789", Name = "Poste", ViewerId = "v1", Online = true, Udp = new ServeurUdpInfo { Port = 4000 } },
        new E2EOfferMessage { Data = "AAEC", ViewerId = "v1" },
        new DecodeursMessage { Decodeurs = ["h265", "jpeg"], CadenceEcran = 120, ViewerId = "v1" },
        new CandidatsMessage { ViewerId = "v1", Connexion = 7, Candidats = [new CandidatInfo { Type = CandidatTypes.Local, Adresse = "192.168.1.2", Port = 5000 }] },
        new RelaisUdpMessage { ViewerId = "v1", Jeton = Convert.ToBase64String(new byte[32]), Port = 4000, ExpireDans = 60 },
        new ViewerLeftMessage { ViewerId = "v1" },
        new ErrorMessage { Code = ControlTypes.ErrorNoAgent, Message = "Aucun agent" },
        new VideoSettingsAckMessage { Codec = "h264", Mode = "fluide", Fps = 60 },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Message_de_controle_serialise_puis_relu(ControlMessage message)
    {
        var json = ControlJson.Serialize(message);

        using (var document = JsonDocument.Parse(json))
            Assert.Equal(message.Type, document.RootElement.GetProperty("type").GetString());
        Assert.True(ControlJson.TryParse(json, out var lu));
        Assert.IsType(message.GetType(), lu);
        Assert.Equal(json, ControlJson.Serialize(lu));
    }

    [Theory]
    [InlineData("""{"type":"hello","role":"agent","machineId":"123456789"}""", typeof(HelloAgentMessage))]
    [InlineData("""{"type":"hello","role":"controller","user":"alice"}""", typeof(HelloControllerMessage))]
    public void Hello_aiguille_sur_le_role(string json, Type attendu)
    {
        Assert.True(ControlJson.TryParse(json, out var lu));
        Assert.IsType(attendu, lu);
    }

    [Theory]
    [InlineData("""{"type":"hello"}""")]                    // rôle absent
    [InlineData("""{"type":"hello","role":"relais"}""")]    // rôle inconnu
    [InlineData("""{"type":"inconnu"}""")]
    [InlineData("""{"role":"agent"}""")]                    // type absent
    [InlineData("""["hello"]""")]
    [InlineData("""{"type":"stats","viewers":"beaucoup"}""")]
    [InlineData("pas du json")]
    public void Texte_non_reconnu_refuse(string json)
    {
        Assert.False(ControlJson.TryParse(json, out var lu));
        Assert.Null(lu);
    }
}
