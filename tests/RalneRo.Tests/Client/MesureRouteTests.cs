using Xunit;
using RalneRo.Controller.Client.Mesure;
using RalneRo.Protocol;

namespace RalneRo.Tests.Client;

public sealed class MesureRouteTests
{
    [Fact]
    public void Le_pong_donne_l_aller_retour_puis_le_lissage()
    {
        var mesure = new MesureRoute();

        var premier = mesure.ProchainPing(1_000_000, out _);
        Assert.True(mesure.SurPong(new PongMessage(premier.Numero, premier.HorodatageMicros), 1_040_000));
        Assert.Equal(40, mesure.RttLisseMs);

        var second = mesure.ProchainPing(2_000_000, out _);
        Assert.True(mesure.SurPong(new PongMessage(second.Numero, second.HorodatageMicros), 2_080_000));
        Assert.Equal(80, mesure.DernierRttMs);
        Assert.Equal(40 + MesureRoute.Alpha * 40, mesure.RttLisseMs);
    }

    [Fact]
    public void Sans_reponse_la_latence_redevient_inconnue_et_un_pong_du_futur_est_ignore()
    {
        var mesure = new MesureRoute();
        var ping = mesure.ProchainPing(0, out _);
        mesure.SurPong(new PongMessage(ping.Numero, 0), 10_000);

        Assert.False(mesure.SurPong(new PongMessage(ping.Numero, 50_000), 10_000));
        var devenuInconnu = false;
        for (var i = 0; i < MesureRoute.PingsSansReponseMax; i++)
            mesure.ProchainPing(i, out devenuInconnu);

        Assert.True(devenuInconnu);
        Assert.Null(mesure.RttLisseMs);
    }
}
