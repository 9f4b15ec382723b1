using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Drabedor.Agent.Core;

namespace Drabedor.Agent.UI;

/// <summary>"Sorununuzu yazın": HelpCatalog araması; araçlar, eğitim videoları ve terazi kontrolü.</summary>
internal sealed class HelpForm : GdDialog
{
    private readonly TextBox _search;
    private readonly FlowLayoutPanel _list;
    private readonly Label _status;
    private int S(int px) => Theme.S(this, px);

    public HelpForm(AgentService agent, string query)
    {
        Text = "Sorununuzu yazın, çözümünü bulalım";
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = true;
        ClientSize = new Size(S(720), S(600));
        Padding = new Padding(S(20));
        _search = new TextBox { Dock = DockStyle.Top, Font = Theme.UiFont(12f), BackColor = Theme.Card, ForeColor = Theme.Text, Text = query };
        _status = new Label { Dock = DockStyle.Top, Height = S(34), ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
        _list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.AddRange(new Control[] { _list, _status, _search });
        _search.TextChanged += (_, _) => ShowResults();
        Shown += (_, _) => _search.Focus();
        ShowResults();
    }

    /// <summary>Arama sonuçları; Zenrenix sürümü biliniyorsa o sürümde sık sorulanlar öne alınır.</summary>
    private void ShowResults()
    {
        var edition = HelpCatalog.Edition();
        var items = HelpCatalog.Search(_search.Text)
            .OrderByDescending(i => HelpCatalog.Usualness(edition, HelpCatalog.Fold(i.Title + " " + i.Text + " " + i.Keywords)))
            .ToList();
        _list.SuspendLayout();
        foreach (Control c in _list.Controls.Cast<Control>().ToList()) c.Dispose();
        foreach (var item in items) _list.Controls.Add(Card(item));
        _list.ResumeLayout();
        _status.Text = items.Count == 0
            ? "Aramanızla eşleşen bir çözüm bulunamadı. \"Destek İste\" ile bize yazabilirsiniz."
            : $"{items.Count} sonuç";
    }

    private Control Card(HelpCatalog.Item item)
    {
        var w = _list.ClientSize.Width - S(24);
        var card = new CardPanel { Size = new Size(w, S(92)), Margin = new Padding(0, 0, 0, S(10)), Radius = 12 };
        var title = new Label { Text = item.Title, AutoSize = true, Location = new Point(S(14), S(10)), Font = Theme.UiFont(10.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent };
        var text = new Label { Text = item.Text, AutoSize = false, Location = new Point(S(14), S(34)), Size = new Size(w - S(170), S(52)), ForeColor = Theme.Muted, Font = Theme.UiFont(9f), BackColor = Color.Transparent };
        var button = Theme.MakeButton(item.Video != null ? "İzle" : item.Page != null ? "Aç" : "Çalıştır", primary: item.Video == null,
            new Size(S(120), S(36)), item.Video != null ? Theme.Glyph.Monitor : Theme.Glyph.Check);
        button.Location = new Point(w - S(134), S(28));
        button.Click += async (_, _) => await Open(item, button);
        card.Controls.AddRange(new Control[] { title, text, button });
        return card;
    }

    private async Task Open(HelpCatalog.Item item, Button button)
    {
        if (item.Video != null)
        {
            // explorer.exe adresi varsayılan tarayıcıda açar
            try { Process.Start(new ProcessStartInfo("explorer.exe", item.Video) { UseShellExecute = false }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Log.Write("Video açılamadı: " + ex.Message);
                _status.Text = "Tarayıcı açılamadı: " + item.Video;
            }
            return;
        }
        if (item.Page == "terazi")
        {
            ShowScalePanel();
            return;
        }
        if (!HelpCatalog.IsTool(item.Action)) return;
        if (item.Confirm && !ConfirmDialog.Ask(this, item.Title, item.Text + "\n\nDevam edilsin mi?", "Evet, çalıştır", "Vazgeç")) return;
        button.Enabled = false;
        _status.ForeColor = Theme.Muted;
        _status.Text = item.Title + " çalışıyor…";
        var (ok, result) = await BuiltinTools.RunAsync(item.Action!);
        if (IsDisposed) return;
        Log.Write($"{item.Action}: {result}");
        _status.ForeColor = ok ? Theme.Ok : Theme.Danger;
        _status.Text = result;
        button.Enabled = true;
    }

    private void ShowScalePanel()
    {
        var panel = new ScaleTestPanel(Theme.S(this, 100) / 100f) { Dock = DockStyle.Fill };
        var back = Theme.MakeButton("‹ Geri", primary: false, new Size(S(100), S(34)));
        back.Dock = DockStyle.Bottom;
        back.Click += (_, _) =>
        {
            panel.Dispose();
            back.Dispose();
            foreach (Control c in Controls) c.Visible = true;
        };
        foreach (Control c in Controls) c.Visible = false;
        Controls.AddRange(new Control[] { panel, back });
    }
}
