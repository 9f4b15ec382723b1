using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>Support requests, live support, the Zenrenix profile, the city/district lists.</summary>
public class SupportTests
{
    private const string Firma = "CREATE TABLE ana.firma (unvan TEXT, vergidairesi TEXT, vergino TEXT, adres TEXT, eposta TEXT, web TEXT, " +
        "kod TEXT, yetkili TEXT, telefon TEXT, il TEXT, ilce TEXT);";

    /// <summary>Runs the test without the machine's ana.firma (the README's profile): it is set aside and put back.</summary>
    private static void OwnFirma(Action test)
    {
        var had = EvvotiaProbe.Mysql("-N", "-B", "-e", "SELECT (SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name = 'ana'), " +
            "(SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'ana' AND table_name = 'firma')").Output.Trim().Split('\t');
        var (setAside, putBack) = had[0] == "0" ? ("CREATE DATABASE ana", "DROP DATABASE ana")
            : had[1] == "1" ? ("RENAME TABLE ana.firma TO ana.firma_drabedor_test", "RENAME TABLE ana.firma_drabedor_test TO ana.firma")
            : ("DO 0", "DO 0");
        Sql(setAside);
        try { test(); }
        finally { Sql("DROP TABLE IF EXISTS ana.firma; " + putBack); }
    }

    [Fact]
    public void ProfileFillsTheFormAndPickersFollowTheCity() => OwnFirma(() =>
    {
        Sql(Firma + "INSERT INTO ana.firma VALUES ('ÖRNEK TİCARET', 'Çankaya', '11111111111', '', '', '', '1', 'Ayşe Demir', '05000000000', 'ankara', 'çankaya')");
        using var f = new SupportForm(new AgentService(new AgentConfig("http://127.0.0.1:1")));
        Assert.Contains(All(f), c => c.Text == "Bilgileriniz Zenrenix kaydınızdan dolduruldu, kontrol edin.");
        Assert.Equal("ÖRNEK TİCARET", Field<TextBox>(f, "_isyeri").Text);
        var sehir = Field<Control>(f, "_sehir");
        var ilce = Field<Control>(f, "_ilce");
        Assert.Equal(("ANKARA", "ÇANKAYA"), (sehir.Text, ilce.Text));
        Assert.Contains("KEÇİÖREN", (string[])ilce.GetType().GetProperty("Items")!.GetValue(ilce)!);
        sehir.Text = "izmir";
        Assert.Contains("KARŞIYAKA", (string[])ilce.GetType().GetProperty("Items")!.GetValue(ilce)!);
    });

    [Fact]
    public void ProfileMissingOrPartial() => OwnFirma(() =>
    {
        Assert.Null(EvvotiaProbe.ReadProfile()); // no firma table
        Sql(Firma + "INSERT INTO ana.firma (unvan, il) VALUES ('KISMİ', 'Konya')");
        var p = EvvotiaProbe.ReadProfile()!;
        Assert.Equal(("KISMİ", "", "Konya", ""), (p.Unvan, p.Yetkili, p.Il, p.Ilce));
    });

    [Fact]
    public void CityAndDistrictMatching()
    {
        Assert.Equal(81, TurkiyeIlIlce.Iller.Length);
        Assert.Equal("ANKARA", TurkiyeIlIlce.Bul(TurkiyeIlIlce.Iller, " ankara "));
        Assert.Equal("İSTANBUL", TurkiyeIlIlce.Bul(TurkiyeIlIlce.Iller, "istanbul"));
        Assert.Equal("ISPARTA", TurkiyeIlIlce.Bul(TurkiyeIlIlce.Iller, "ısparta"));
        Assert.Null(TurkiyeIlIlce.Bul(TurkiyeIlIlce.Iller, "Isparta Merkez"));
        var ankara = TurkiyeIlIlce.Ilceler("Ankara");
        Assert.Equal("ÇANKAYA", TurkiyeIlIlce.Tahmin(ankara, "cankaya"));     // accents ignored
        Assert.Equal("KEÇİÖREN", TurkiyeIlIlce.Tahmin(ankara, "keciö"));      // the only one starting so
        Assert.Null(TurkiyeIlIlce.Tahmin(ankara, "ka"));                      // KAHRAMANKAZAN or KALECİK
        Assert.Null(TurkiyeIlIlce.Tahmin(ankara, "  "));
        Assert.Empty(TurkiyeIlIlce.Ilceler("Atlantis"));
        Assert.Empty(TurkiyeIlIlce.Ilceler(null));
    }

    [Fact]
    public void RequestIsValidatedSentAndThenKeptOpen()
    {
        var (server, url) = StartServer();
        using (server)
        {
            var agent = new AgentService(new AgentConfig(url));
            using (var f = new SupportForm(agent))
            {
                f.Show();
                var msg = Field<Label>(f, "_msg");
                var send = Field<Button>(f, "_send");
                Pump(() => send.Enabled, 3000);
                send.PerformClick();
                Assert.Equal("Lütfen tüm alanları doldurun.", msg.Text);
                Field<TextBox>(f, "_isyeri").Text = "Bakkal";
                Field<TextBox>(f, "_ad").Text = "Ali Veli";
                Field<TextBox>(f, "_tel").Text = "0532 123";
                Field<Control>(f, "_sehir").Text = "ankara";
                Field<Control>(f, "_ilce").Text = "cankaya";
                Field<TextBox>(f, "_sorun").Text = "Fiş çıkmıyor";
                send.PerformClick();
                Assert.Equal("Telefon numarası en az 10 haneli olmalı.", msg.Text);
                Field<TextBox>(f, "_tel").Text = "0532 123 45 67";
                Answer("Talebiniz alındı", accept: true);
                send.PerformClick();
                Assert.True(Pump(() => f.DialogResult == DialogResult.OK));
            }
            var talep = AgentService.LastTalepId;
            Assert.Contains($"\"No\":{talep}", Curl(url + "/desk/talepler"));
            Assert.Contains("\"sehir\":\"ANKARA\"", Curl(url + "/desk/talepler"));

            using (var again = new SupportForm(agent))
            {
                again.Show();
                Assert.True(Pump(() => Field<Label>(again, "_msg").Text.StartsWith($"Talebiniz (#{talep}) zaten aktif")));
                Assert.False(Field<Button>(again, "_send").Enabled);
            }
            // Server unreachable: within 24 hours the request still counts as open.
            using (var down = new SupportForm(new AgentService(new AgentConfig("http://127.0.0.1:1"))))
            {
                down.Show();
                Assert.True(Pump(() => Field<Label>(down, "_msg").Text.StartsWith($"Talebiniz (#{talep}) zaten aktif")));
                // Live support failing does not free the send button the open request holds.
                foreach (var (name, text) in new[] { ("_isyeri", "Bakkal"), ("_ad", "Ali Veli"), ("_tel", "0532 123 45 67"), ("_sehir", "ankara"), ("_ilce", "cankaya"), ("_sorun", "Fiş") })
                    Field<Control>(down, name).Text = text;
                var live = Field<Button>(down, "_live");
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(live, [EventArgs.Empty]);
                Assert.True(Pump(() => live.Enabled && Field<Label>(down, "_msg").Text.StartsWith("Sunucuya ulaşılamadı")));
                Assert.False(Field<Button>(down, "_send").Enabled);
            }
            Curl($"{url}/desk/close?talep={talep}", "");
            using (var closed = new SupportForm(agent))
            {
                closed.Show();
                Assert.True(Pump(() => Field<Button>(closed, "_send").Enabled));
            }
        }
    }

    [Fact]
    public void ServerDownShowsTheErrorAndFreesTheButtons()
    {
        var agent = new AgentService(new AgentConfig("http://127.0.0.1:1"));
        var r = Task.Run(() => agent.LiveChatStartAsync("a", "b", "0532 123 45 67", "ANKARA", "ÇANKAYA", "c")).Result;
        Assert.Equal(0, r.TalepId);
        Assert.StartsWith("Sunucuya ulaşılamadı", r.Hatamesaj);
        Assert.Null(Task.Run(() => agent.SupportOpenAsync(5)).Result);
    }

    [Fact]
    public void LiveChatGoesBothWaysAndEnds()
    {
        var (server, url) = StartServer();
        using (server)
        {
            var agent = new AgentService(new AgentConfig(url));
            var talep = Task.Run(() => agent.LiveChatStartAsync("Bakkal", "Ali", "0532 123 45 67", "ANKARA", "ÇANKAYA", "Yardım")).Result.TalepId;
            Assert.True(talep > 0);
            // After a restart the agent finds the same open request.
            Assert.Equal(talep, Task.Run(() => new AgentService(new AgentConfig(url)).LiveChatPollAsync(0)).Result.TalepId);

            LiveChatForm.ShowFor(agent, talep);
            Assert.True(LiveChatForm.BringOpen());
            var chat = Application.OpenForms.OfType<LiveChatForm>().Single();
            var log = Field<TextBox>(chat, "_log");
            Curl($"{url}/desk/write?talep={talep}&text=Merhaba", "");
            Assert.True(Pump(() => log.Text.Contains("Temsilci: Merhaba")));
            Field<TextBox>(chat, "_input").Text = "Fiş çıkmıyor";
            Field<Button>(chat, "_send").PerformClick();
            Assert.True(Pump(() => log.Text.Contains("Siz: Fiş çıkmıyor")));
            Assert.Contains("\"from\":\"customer\",\"text\":\"Fiş çıkmıyor\"", Curl(url + "/desk/talepler").Replace("\\u0131", "ı").Replace("\\u015F", "ş").Replace("\\u00E7", "ç"));
            Curl($"{url}/desk/close?talep={talep}", "");
            Assert.True(Pump(() => log.Text.Contains("Görüşme sona erdi")));
            Assert.False(Field<TextBox>(chat, "_input").Enabled);
            Assert.Equal(0, Task.Run(() => agent.LiveChatPollAsync(0)).Result.TalepId);
            chat.Close();
            Assert.False(LiveChatForm.BringOpen());
        }
    }

    [Fact]
    public void OffHoursAreSundayAndOutsideEightThirtyToSix()
    {
        Assert.True(SupportForm.OffHours(new DateTime(2026, 12, 13, 12, 0, 0)));  // Sunday
        Assert.True(SupportForm.OffHours(new DateTime(2026, 12, 10, 8, 29, 0)));
        Assert.False(SupportForm.OffHours(new DateTime(2026, 12, 10, 8, 30, 0)));
        Assert.True(SupportForm.OffHours(new DateTime(2026, 12, 10, 18, 0, 0)));
    }
}
