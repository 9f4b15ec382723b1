using System.Drawing;
using System.Windows.Forms;

namespace Drabedor.Agent.UI;

/// <summary>Sohbet penceresi: mesaj geçmişi ve yazma kutusu. Gönderilen metin <c>send</c>'e verilir.</summary>
internal class ChatForm : GdDialog
{
    private readonly TextBox _log, _input;
    private readonly Button _send;

    public ChatForm(string title, Action<string> send)
    {
        Text = title;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Theme.S(this, 400), Theme.S(this, 440));
        Padding = new Padding(Theme.S(this, 12));
        _log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = Theme.UiFont(10f),
        };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(this, 52), Padding = new Padding(0, Theme.S(this, 10), 0, 0) };
        _input = new TextBox { Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.UiFont(10.5f), MaxLength = 1000 };
        _send = Theme.MakeButton("Gönder", primary: true, new Size(Theme.S(this, 104), Theme.S(this, 36)), Theme.Glyph.Send);
        _send.Dock = DockStyle.Right;
        _send.Click += (_, _) =>
        {
            var text = _input.Text.Trim();
            if (text.Length == 0) return;
            send(text);
            _input.Clear();
            _input.Focus();
        };
        bottom.Controls.AddRange(new Control[] { _input, _send });
        Controls.AddRange(new Control[] { _log, bottom });
        AcceptButton = _send;
        Shown += (_, _) => _input.Focus();
    }

    public void Add(string from, string text) => _log.AppendText($"{DateTime.Now:HH:mm} {from}: {text}{Environment.NewLine}");

    /// <summary>Görüşme bitti: yazma kapanır.</summary>
    protected void EndChat(string note)
    {
        Add("Drabedor", note);
        _input.Enabled = _send.Enabled = false;
    }
}
