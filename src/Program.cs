/*
 * Installs an add-in workbook embedded in the executable: it copies the workbook into the per-user
 * Excel AddIns folder and registers it among the OPEN values under Excel's Options key in the
 * current user's registry. Main runs one form whose single button drives the whole flow. The first
 * click runs Install, which moves the progress bar from 20 to 60 to 100. On success it sets done,
 * so the next click closes the window. Any failure shows its exception message in the status label
 * and turns the button into a retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// 이음 엑셀 추가기능 설치기.
// 더블클릭하면 ieum.xlam 을 엑셀 추가기능 폴더에 깔고, 엑셀 옵션 '시작 시' 목록에 등록해요.
// 로고는 exe 안에 내장(logo.png)이라 파일을 따로 들고 다니지 않아요.
static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main()
    {
        // Failure of the DPI call is swallowed so the form still opens where that entry point is
        // unavailable.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

class SetupForm : Form
{
    readonly Label title, desc, status;
    readonly Button action;
    readonly ProgressBar bar;
    /// <summary>
    /// Set only after both the file copy and the registry step succeed; it switches the button from
    /// installing to closing.
    /// </summary>
    bool done;

    static readonly Color Brand = Color.FromArgb(99, 102, 241);
    static readonly Color BrandDark = Color.FromArgb(79, 70, 229);
    static readonly Color TextMain = Color.FromArgb(30, 30, 36);
    static readonly Color TextSub = Color.FromArgb(110, 110, 122);
    static readonly Color Ok = Color.FromArgb(16, 150, 100);

    public SetupForm()
    {
        Text = "이음 엑셀 추가기능 설치";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(440, 270);
        Font = new Font("맑은 고딕", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var logo = new PictureBox { Size = new Size(56, 56), Location = new Point(28, 28), SizeMode = PictureBoxSizeMode.Zoom };
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        // A missing logo resource leaves the picture box empty instead of failing startup.
        if (stream != null) logo.Image = Image.FromStream(stream);
        Controls.Add(logo);

        title = new Label
        {
            Text = "이음 엑셀 추가기능",
            Font = new Font("맑은 고딕", 15f, FontStyle.Bold),
            ForeColor = TextMain,
            AutoSize = true,
            Location = new Point(98, 30),
        };
        Controls.Add(title);

        desc = new Label
        {
            Text = "엑셀 홈 탭에 [이음 등록] 버튼을 추가해요.\n매물 행을 고르고 누르면 크롬 이음 패널에 바로 입력돼요.",
            ForeColor = TextSub,
            AutoSize = false,
            Size = new Size(320, 44),
            Location = new Point(100, 64),
        };
        Controls.Add(desc);

        bar = new ProgressBar { Location = new Point(28, 132), Size = new Size(384, 8), Style = ProgressBarStyle.Continuous, Visible = false };
        Controls.Add(bar);

        status = new Label { Text = "", ForeColor = TextSub, AutoSize = false, Size = new Size(384, 48), Location = new Point(28, 146) };
        Controls.Add(status);

        action = new Button
        {
            Text = "설치하기",
            Size = new Size(384, 44),
            Location = new Point(28, 202),
            FlatStyle = FlatStyle.Flat,
            BackColor = Brand,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        action.FlatAppearance.BorderSize = 0;
        action.FlatAppearance.MouseOverBackColor = BrandDark;
        action.Click += (s, e) => { if (done) Close(); else Install(); };
        Controls.Add(action);
        // Lets Enter trigger the same install-or-close handler as a click.
        AcceptButton = action;
    }

    void Install()
    {
        // Disabled while Install runs so a second click cannot start another pass; the finally
        // block always re-enables it.
        action.Enabled = false;
        bar.Visible = true;
        bar.Value = 20;
        status.ForeColor = TextSub;
        status.Text = "설치하는 중…";
        // Install runs on the UI thread and blocks the message loop, so each Refresh forces the
        // bar and status text to repaint before the slow work continues.
        Refresh();
        try
        {
            // 1) xlam 을 표준 추가기능 폴더에 씌운다
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "AddIns");
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "ieum.xlam");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ieum.xlam"))
            {
                if (s == null) throw new Exception("설치 파일이 손상됐어요. 다시 받아 주세요.");
                byte[] data = new byte[s.Length];
                s.Read(data, 0, data.Length);
                // Overwrites any earlier copy; every IOException here is reported as Excel holding
                // the file open.
                try { File.WriteAllBytes(target, data); }
                catch (IOException) { throw new Exception("엑셀이 켜져 있어서 설치하지 못했어요. 엑셀을 모두 닫고 다시 눌러 주세요."); }
            }
            bar.Value = 60;
            Refresh();

            // 2) 엑셀 옵션 '시작 시' OPEN 목록에 등록 — 이미 있으면 중복으로 넣지 않아요
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Excel\Options"))
            {
                // Snapshot of existing value names, used both for the duplicate check and to pick
                // a free name.
                var names = new System.Collections.Generic.List<string>(key.GetValueNames());
                // Counts only values named OPEN or OPEN plus digits whose data names an ieum…xlam
                // file; [^\\]* keeps the match within one path segment, so "C:\AddIns\ieum.xlam"
                // matches but "ieum\x.xlam" does not.
                bool exists = names.Any(n => System.Text.RegularExpressions.Regex.IsMatch(n, @"^OPEN\d*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                                             && System.Text.RegularExpressions.Regex.IsMatch(Convert.ToString(key.GetValue(n)) ?? "", @"ieum[^\\]*\.xlam", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                if (!exists)
                {
                    string name = "OPEN";
                    // Picks the first free name: with OPEN and OPEN1 present, it tries OPEN, then
                    // OPEN1, then settles on OPEN2.
                    for (int i = 1; names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); i++) name = "OPEN" + i;
                    // The path is stored wrapped in double quotes.
                    key.SetValue(name, "\"" + target + "\"", RegistryValueKind.String);
                }
            }

            bar.Value = 100;
            done = true;
            title.Text = "설치 완료!";
            title.ForeColor = Ok;
            // The running-Excel check only changes the advice text, telling the user to restart
            // Excel.
            bool excelOpen = Process.GetProcessesByName("EXCEL").Length > 0;
            status.ForeColor = excelOpen ? Color.FromArgb(180, 110, 0) : TextMain;
            status.Text = excelOpen
                ? "엑셀이 켜져 있어요. 엑셀을 껐다 다시 켜면\n홈 탭 오른쪽에 [이음 등록] 버튼이 생겨요."
                : "엑셀을 열면 홈 탭 오른쪽에 [이음 등록] 버튼이 생겨요.";
            action.Text = "닫기";
        }
        catch (Exception ex)
        {
            // done stays false here, so the next click runs Install again.
            bar.Visible = false;
            status.ForeColor = Color.FromArgb(200, 40, 40);
            status.Text = ex.Message;
            action.Text = "다시 시도";
        }
        finally { action.Enabled = true; }
    }
}
