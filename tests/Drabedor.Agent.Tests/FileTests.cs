using System.Windows.Forms;
using Drabedor.Agent.UI;
using Xunit;
using static Drabedor.Agent.Tests.Helpers;

namespace Drabedor.Agent.Tests;

/// <summary>Files both ways and the chat, through FileTransfer as the session joins it.</summary>
public class FileTests
{
    private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    private static string Log(Desk d, string sid) => d.Status(sid).Replace("\\u0022", "\"");

    [Fact]
    public void TechnicianFileLandsOnTheDesktopOrInTheFolder()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        var notices = new List<string>();
        d.Agent.Notice += notices.Add;
        var name = Guid.NewGuid().ToString("N");
        d.Tech("send", $"sid={sid}&name={name}.txt", "birinci");
        d.Tech("send", $"sid={sid}&name={name}.txt", "ikinci");
        var second = Path.Combine(Desktop, name + " (1).txt");
        Assert.True(Pump(() => File.Exists(second) && notices.Count == 2));
        Assert.Equal("birinci", File.ReadAllText(Path.Combine(Desktop, name + ".txt")));
        Assert.Equal("ikinci", File.ReadAllText(second));
        Assert.Equal($"{name} (1).txt masaüstüne kaydedildi.", notices[1]);
        Assert.Contains("\"t\":\"saved\"", Log(d, sid));

        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName;
        d.Tech("send", $"sid={sid}&name=c.txt&dir={Uri.EscapeDataString(dir)}", "üçüncü");
        Assert.True(Pump(() => File.Exists(Path.Combine(dir, "c.txt")) && notices.Count == 3));
        Assert.Equal($"c.txt {dir} klasörüne kaydedildi.", notices[2]);
        foreach (var f in Directory.GetFiles(Desktop, name + "*")) File.Delete(f);
    }

    [Fact]
    public void FolderListingAndDownload()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "z-klasor"));
        File.WriteAllBytes(Path.Combine(dir, "a.bin"), Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());

        d.Tech("ls", "sid=" + sid);
        Assert.True(Pump(() => Log(d, sid).Contains("\"parent\":null")));
        d.Tech("ls", $"sid={sid}&path={Uri.EscapeDataString(dir)}");
        Assert.True(Pump(() => Log(d, sid).Contains("\"items\":[{\"n\":\"z-klasor\"")));
        Assert.Contains("{\"n\":\"a.bin\",", Log(d, sid));
        d.Tech("ls", $"sid={sid}&path={Uri.EscapeDataString(dir + "/yok")}");
        Assert.True(Pump(() => Log(d, sid).Contains("\"t\":\"lserr\"")));

        d.Tech("dl", $"sid={sid}&path={Uri.EscapeDataString(Path.Combine(dir, "a.bin"))}");
        Assert.True(Pump(() => d.Status(sid).Contains("a.bin\"]")));
        var got = Path.Combine(Path.GetTempPath(), "drabedor-tech", sid, "a.bin");
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "a.bin")), File.ReadAllBytes(got));
    }

    [Fact]
    public void SendFileButtonSendsUpToTenAndSkipsHugeFiles()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var files = Enumerable.Range(0, 11).Select(i => Path.Combine(dir, $"f{i:00}.txt")).ToList();
        foreach (var f in files) File.WriteAllText(f, f);
        var huge = Path.Combine(dir, "huge.bin");
        using (var fs = File.Create(huge)) fs.SetLength((1L << 30) + 1);

        var send = typeof(MainForm).GetMethod("SendFiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var task = (Task)send.Invoke(d.Main, [files.Take(2).Append(huge).ToList()])!;
        Assert.True(Pump(() => task.IsCompleted && d.Status(sid).Contains("f01.txt\"]")));
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => All(f).Any(c => c.Text == "1 GB'tan büyük dosyalar gönderilemez; bunlar atlandı."));
        Assert.DoesNotContain("huge.bin", d.Status(sid));

        task = (Task)send.Invoke(d.Main, [files])!;
        Assert.True(Pump(() => task.IsCompleted && d.Status(sid).Contains("f09.txt\"]")));
        Assert.DoesNotContain("f10.txt", d.Status(sid));
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => All(f).Any(c => c.Text.StartsWith("Bir seferde en fazla 10 dosya")));
    }

    [Fact]
    public void ClipboardFilesAreStagedInTheirTreeAndPasted()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        d.Tech("send", $"sid={sid}&name=a.txt&clip=1&rel=klasor", "a");
        d.Tech("send", $"sid={sid}&name=b.txt&clip=1&rel=klasor/alt&last=1", "b");
        Assert.True(Pump(() => Log(d, sid).Contains("\"t\":\"pasted\",\"n\":1")));
        var staged = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drabedor", "transfer"))
            .OrderBy(Directory.GetCreationTimeUtc).Last();
        Assert.Equal("b", File.ReadAllText(Path.Combine(staged, "klasor", "alt", "b.txt")));
        Assert.True(File.Exists(Path.Combine(staged, "klasor", "a.txt")));
        Assert.Equal([Path.Combine(staged, "klasor")], new Drabedor.Agent.Session.ClipboardSync().CopiedFiles);
    }

    [Fact]
    public void InterruptedPasteIsDroppedAndAShortLastFileStillPastesTheRest()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        d.Tech("send", $"sid={sid}&name=a.txt&clip=1&rel=eski", "a");
        d.Tech("send", $"sid={sid}&name=b.txt&clip=1&rel=eski&abort=1", "bb");
        d.Tech("send", $"sid={sid}&name=c.txt&clip=1&rel=yeni", "c");
        d.Tech("send", $"sid={sid}&name=d.txt&clip=1&rel=yeni&size=10&last=1", "d");
        Assert.True(Pump(() => Log(d, sid).Contains("\"t\":\"pasted\",\"n\":1")));
        var copied = new Drabedor.Agent.Session.ClipboardSync().CopiedFiles.Single();
        Assert.Equal("yeni", Path.GetFileName(copied));
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(copied)!, "eski")));
        Assert.False(File.Exists(Path.Combine(copied, "d.txt")));
    }

    [Fact]
    public void CancelledOrOverrunTransferLeavesNoFile()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        var name = Guid.NewGuid().ToString("N");
        d.Tech("send", $"sid={sid}&name={name}-x.txt&abort=1", new string('x', 40000));
        d.Tech("send", $"sid={sid}&name={name}-y.txt&size=10", new string('y', 40000));
        d.Tech("send", $"sid={sid}&name={name}-z.txt", "z");
        Assert.True(Pump(() => File.Exists(Path.Combine(Desktop, name + "-z.txt"))));
        Assert.False(File.Exists(Path.Combine(Desktop, name + "-x.txt")));
        Assert.False(File.Exists(Path.Combine(Desktop, name + "-y.txt")));
        File.Delete(Path.Combine(Desktop, name + "-z.txt"));
    }

    [Fact]
    public void ChatGoesBothWays()
    {
        using var d = new Desk();
        var sid = d.Accepted();
        d.Tech("chat", $"sid={sid}&text=Merhaba");
        Assert.True(Pump(() => Application.OpenForms.OfType<ChatForm>().Any()));
        var chat = Application.OpenForms.OfType<ChatForm>().Single();
        Assert.True(Pump(() => Field<TextBox>(chat, "_log").Text.Contains("Ahmet: Merhaba")));
        Field<TextBox>(chat, "_input").Text = "Selam";
        Field<Button>(chat, "_send").PerformClick();
        Assert.True(Pump(() => Log(d, sid).Contains("\"t\":\"chat\",\"text\":\"Selam\"")));
        Assert.Contains("Siz: Selam", Field<TextBox>(chat, "_log").Text);
        Field<Button>(d.Main, "_endSession").PerformClick();
        Assert.True(Pump(() => !Application.OpenForms.OfType<ChatForm>().Any()));
    }
}
