/*
 * Edits the interface language and the check-as-you-type switch. The constructor copies Settings
 * into the controls. Save writes them back, sets the Changed flags and closes with OK, and the
 * caller reads those flags after ShowDialog. Bekor qilish closes without writing anything.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DraroLio;

// Settings: the interface language, the check as you type (Word only) and the log file.
internal class SettingsForm : Form
{
    /// <summary>
    /// The order of Codes must follow the order of the names added to the drop-down list below.
    /// </summary>
    private static readonly string[] Codes = { "uz", "ru", "en" };
    private readonly ComboBox language = new ComboBox();
    private readonly CheckBox auto = new CheckBox();
    private readonly bool autoSupported;

    /// <summary>What Saqlash changed, so the caller repaints only what needs it.</summary>
    public bool LanguageChanged { get; private set; }
    public bool AutoChanged { get; private set; }

    public SettingsForm(bool autoSupported)
    {
        this.autoSupported = autoSupported;
        Core.Dialog(this, L.T("sozlamalar"), 420, 250);

        Label langTitle = new Label { Text = L.T("Interfeys tili"), Left = 16, Top = 16, Width = 380, Font = Theme.Bold, ForeColor = Theme.Ink };
        language.SetBounds(16, 40, 200, 24);
        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.Items.AddRange(new object[] { "Oʻzbekcha", "Русский", "English" });
        // A stored language not in Codes gives index -1 and no selection; Save then falls back to
        // "uz".
        language.SelectedIndex = System.Array.IndexOf(Codes, Settings.UiLang);

        auto.Text = L.T("Yozish paytida tekshirish");
        auto.SetBounds(16, 80, 380, 22);
        auto.Font = Theme.Bold;
        auto.ForeColor = Theme.Ink;
        auto.Checked = Settings.AutoCheck;
        // When unsupported, the box is disabled and Save leaves Settings.AutoCheck untouched.
        auto.Enabled = autoSupported;
        Label autoNote = new Label
        {
            Text = autoSupported
                ? L.T("Siz yozgan xatboshi bir soniyalik toʻxtashdan keyin tekshiriladi. Xato soʻz ustida sichqonchaning oʻng tugmasini bosing — takliflar chiqadi.")
                : L.T("Bu imkoniyat faqat Word'da ishlaydi."),
            Left = 34, Top = 104, Width = 370, Height = 48, ForeColor = Theme.Soft
        };

        LinkLabel log = new LinkLabel { Text = L.T("Jurnal faylini ochish"), Left = 16, Top = 166, AutoSize = true, LinkColor = Theme.Soft };
        log.LinkClicked += (a, b) => Theme.OpenUrl(Log.PathName);

        Button save = Theme.Btn(L.T("Saqlash"), 196, 206, 100);
        Button cancel = Theme.Btn(L.T("Bekor qilish"), 304, 206, 100);
        save.Click += (a, b) => Save();
        cancel.DialogResult = DialogResult.Cancel;
        AcceptButton = save;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { langTitle, language, auto, autoNote, log, save, cancel });
    }

    private void Save()
    {
        string lang = Codes[language.SelectedIndex < 0 ? 0 : language.SelectedIndex];
        LanguageChanged = lang != Settings.UiLang;
        Settings.UiLang = lang;
        // L.Lang changes at once, so any text built after this uses the new language.
        L.Lang = lang;
        if (autoSupported)
        {
            // The two values are compared before storing, so AutoChanged stays false if the box
            // was left as it was.
            AutoChanged = auto.Checked != Settings.AutoCheck;
            Settings.AutoCheck = auto.Checked;
        }
        DialogResult = DialogResult.OK;
    }
}
