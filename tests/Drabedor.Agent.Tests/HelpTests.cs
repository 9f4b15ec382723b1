using System.Diagnostics;
using System.Windows.Forms;
using Drabedor.Agent.Core;
using Drabedor.Agent.UI;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>The help window, its ten tools, the video links, the scale page, the Zenrenix edition.</summary>
public class HelpTests
{
    private static readonly string StubLog = Path.Combine(Path.GetTempPath(), "drabedor-stub-" + Guid.NewGuid() + ".log");
    private static readonly string Drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid())).FullName;

    static HelpTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("DRABEDOR_STUB_LOG", StubLog);
        Environment.SetEnvironmentVariable("SystemDrive", Drive);
    }

    private static string Stubs() => File.Exists(StubLog) ? File.ReadAllText(StubLog) : "";

    private static HelpForm Open(string query)
    {
        var f = new HelpForm(new AgentService(new AgentConfig("http://127.0.0.1:1")), "");
        f.Show();
        Field<TextBox>(f, "_search").Text = query;
        return f;
    }

    private static List<string> Titles(Form f) => All(f).OfType<CardPanel>().Select(c => c.Controls[0].Text).ToList();

    /// <summary>Clicks the item's button (answering its question) and waits for the result line.</summary>
    private static string Run(string title, bool accept = true)
    {
        using var f = Open(title);
        var status = Field<Label>(f, "_status");
        var card = All(f).OfType<CardPanel>().First(c => c.Controls[0].Text == title);
        if (accept || HelpCatalog.Tools.First(t => t.Title == title).Confirm) Answer(title, accept);
        card.Controls.OfType<Button>().Single().PerformClick();
        Pump(() => !status.Text.EndsWith("sonuç") && !status.Text.EndsWith("çalışıyor…"), accept ? 60000 : 1500);
        return status.Text;
    }

    [Fact]
    public void SearchListsToolsFoldsTurkishAndSaysWhenNothingFound()
    {
        using var f = Open("");
        Assert.Equal(HelpCatalog.Tools.Select(t => t.Title), Titles(f));
        foreach (var q in new[] { "YAZICI", "yazici" })
        {
            Field<TextBox>(f, "_search").Text = q;
            Assert.Contains("Yazıcı kuyruğunu temizle", Titles(f));
        }
        Field<TextBox>(f, "_search").Text = "eğitim stok";
        Assert.NotEmpty(Titles(f));
        Assert.All(Titles(f), t => Assert.Contains("Stok", t));
        Field<TextBox>(f, "_search").Text = "uzay gemisi";
        Assert.Empty(Titles(f));
        Assert.StartsWith("Aramanızla eşleşen bir çözüm bulunamadı", Field<Label>(f, "_status").Text);
    }

    [Fact]
    public void VideoOpensItsAddressInTheBrowser()
    {
        using var f = Open("eğitim raporlar");
        All(f).OfType<CardPanel>().First().Controls.OfType<Button>().Single().PerformClick();
        Assert.True(Pump(() => Stubs().Contains("explorer.exe https://youtu.be/h38YCLH4UtM")));
    }

    [Fact]
    public void ScalePageListsPortsAndShowsTheOpenError()
    {
        using var socat = Process.Start(new ProcessStartInfo("socat", "pty,link=/dev/ttyUSB7,raw pty,raw") { UseShellExecute = false })!;
        try
        {
            Assert.True(Pump(() => File.Exists("/dev/ttyUSB7"), 5000));
            using var f = Open("terazi kontrol");
            All(f).OfType<CardPanel>().First(c => c.Controls[0].Text == "Terazi kontrol et").Controls.OfType<Button>().Single().PerformClick();
            var panel = All(f).OfType<ScaleTestPanel>().Single();
            var port = Field<ComboBox>(panel, "_port");
            Assert.Contains("/dev/ttyUSB7", port.Items.Cast<string>());
            port.SelectedItem = "/dev/ttyUSB7";
            Field<Button>(panel, "_test").PerformClick();
            Assert.StartsWith("Port açılamadı:", Field<Label>(panel, "_status").Text);
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public void RepairAndBackupRunAgainstTheDatabase()
    {
        // The tools reach MariaDB as a user of the test's own who sees only evvotia_test, whatever else the server holds.
        var cnf = Directory.CreateDirectory(Path.Combine(Drive, "mysql")).FullName;
        File.WriteAllText(Path.Combine(cnf, "my.cnf"), "[client]\nuser=drabedor_test\n");
        Sql("CREATE DATABASE IF NOT EXISTS evvotia_test; CREATE TABLE IF NOT EXISTS evvotia_test.stok (id INT) ENGINE=MyISAM; INSERT INTO evvotia_test.stok VALUES (1); " +
            "CREATE USER IF NOT EXISTS drabedor_test@localhost; GRANT ALL ON evvotia_test.* TO drabedor_test@localhost");
        Environment.SetEnvironmentVariable("MYSQL_HOME", cnf);
        try
        {
            Assert.StartsWith("Veritabanı denetlendi", Run("Zenrenix sorun gider (veritabanı onarımı)"));
            Assert.StartsWith("1 veritabanı yedeklendi", Run("İşlem öncesi yedek al"));
            var dump = Directory.GetFiles(Path.Combine(Drive, "prg1", "İşlem Öncesi Yedekler"), "evvotia_test_*.sql").Single();
            Assert.Contains("INSERT INTO `stok`", File.ReadAllText(dump));
            Sql("DROP DATABASE evvotia_test");
            Assert.Equal("Yedeklenecek veritabanı bulunamadı.", Run("İşlem öncesi yedek al"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MYSQL_HOME", null);
            Sql("DROP DATABASE IF EXISTS evvotia_test; DROP USER IF EXISTS drabedor_test@localhost");
        }
    }

    [Fact]
    public void CleaningToolsWorkOnTheirFolders()
    {
        var prg1 = Path.Combine(Drive, "prg1");
        Directory.CreateDirectory(Path.Combine(prg1, "yedeksql"));
        Directory.CreateDirectory(Path.Combine(prg1, "veri"));
        File.WriteAllText(Path.Combine(prg1, "veri", "dun.sql"), "x");
        var old = Path.Combine(prg1, "yedeksql", "eski.sql");
        File.WriteAllText(old, "x");
        File.SetLastWriteTime(old, DateTime.Now.AddMonths(-2));
        Assert.Equal("1 yedek yedeksql klasörüne taşındı, 1 eski yedek silindi.", Run("Diski temizle"));
        Assert.True(File.Exists(Path.Combine(prg1, "yedeksql", "dun.sql")));
        Assert.False(File.Exists(old));
        Assert.Equal("Temizlenecek yedek bulunamadı.", Run("Diski temizle"));

        var temp = Directory.CreateDirectory(Path.Combine(Drive, "temp")).FullName;
        File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[2 << 20]);
        Environment.SetEnvironmentVariable("TEMP", temp);
        try
        {
            Assert.Equal("2 MB geçici dosya silindi.", Run("Geçici dosyaları temizle"));
            Assert.Equal("Silinecek geçici dosya bulunamadı.", Run("Geçici dosyaları temizle"));
        }
        finally { Environment.SetEnvironmentVariable("TEMP", null); }
    }

    [Fact]
    public void WindowsToolsRunThroughTheirPrograms()
    {
        Assert.Equal("Zenrenix kapatıldı ve COM portları yenilendi. Zenrenix'u açıp teraziyi deneyin.", Run("Terazi sorun gider"));
        Assert.Equal("MySQL servisi yeniden başlatıldı.", Run("MySQL servisini yeniden başlat"));
        Assert.Equal("Yazıcı kuyruğu temizlendi ve servis yeniden başlatıldı.", Run("Yazıcı kuyruğunu temizle"));
        Assert.Equal("Saat internetten eşitlendi.", Run("Saati eşitle"));
        Assert.Equal("Masaüstü yeniden başlatıldı.", Run("Masaüstünü yeniden başlat"));
        Assert.StartsWith("Takılı POS programı bulunamadı.", Run("Yazarkasa sorun gider"));
        var log = Stubs();
        Assert.Contains("cmd.exe /c taskkill /IM evvotia.exe /F & pnputil /scan-devices", log);
        Assert.Contains("cmd.exe /c net stop MySQL & net start MySQL", log);
        Assert.Contains("cmd.exe /c net stop spooler", log);
        Assert.Contains("cmd.exe /c net start w32time & w32tm /resync /force", log);
        Assert.Contains("explorer.exe \n", log.Replace("\r", ""));
    }

    [Fact]
    public void CancellingAConfirmToolRunsNothing()
    {
        var before = Stubs();
        Run("MySQL servisini yeniden başlat", accept: false);
        Assert.Equal(before, Stubs());
    }

    [Fact]
    public void EditionIsReadFromTheInstallFolder()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Drive, "evvotia")).FullName;
        Assert.Null(EvvotiaProbe.Edition(dir));
        File.WriteAllText(Path.Combine(dir, "evvotia.ini"), "[Genel]\nSurum=Market 3\n");
        Assert.Equal("Market 3", EvvotiaProbe.Edition(dir));
    }
}
