/*
 * Tests that drive SetupForm the way a user would: show it, click its single button, then check
 * the copied add-in file, the OPEN values under Excel's options key, and the texts the labels
 * show. The constructor points ApplicationData at a fresh temp folder and moves every existing
 * options value into saved. Dispose deletes whatever the test wrote and restores those values, so
 * each test starts with an empty key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Each test opens SetupForm as Main does, clicks its button, and reads what the window shows.
// The Excel options key is emptied before each test and given back its values after.
public class SetupFormTests : IDisposable
{
    const string OptionsKey = @"Software\Microsoft\Office\16.0\Excel\Options";
    const string ExcelOpen = "엑셀이 켜져 있어서 설치하지 못했어요. 엑셀을 모두 닫고 다시 눌러 주세요.";
    /// <summary>
    /// Keeps each value's data together with its kind so Dispose can write it back with the same
    /// registry type.
    /// </summary>
    readonly Dictionary<string, Tuple<object, RegistryValueKind>> saved = new Dictionary<string, Tuple<object, RegistryValueKind>>();
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), "ieum-" + Guid.NewGuid().ToString("N"));
    readonly string target;
    readonly SetupForm form;

    public SetupFormTests()
    {
        // ApplicationData follows XDG_CONFIG_HOME under Mono.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Directory.CreateDirectory(config);
        // ApplicationData resolves inside config, so the expected copy lands under the temp
        // folder.
        target = Path.Combine(config, "Microsoft", "AddIns", "ieum.xlam");
        using (var key = Registry.CurrentUser.CreateSubKey(OptionsKey))
            foreach (var name in key.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps %VAR% text literal, so restoring an
                // ExpandString value does not store an already expanded path.
                saved[name] = Tuple.Create(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name));
                key.DeleteValue(name);
            }
        form = new SetupForm();
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        using (var key = Registry.CurrentUser.CreateSubKey(OptionsKey))
        {
            // Clearing first removes values the test added, such as OPEN2, before the saved ones
            // return.
            foreach (var name in key.GetValueNames()) key.DeleteValue(name);
            foreach (var pair in saved) key.SetValue(pair.Key, pair.Value.Item1, pair.Value.Item2);
        }
        Directory.Delete(config, true);
    }

    Button Action => form.Controls.OfType<Button>().Single();
    /// <summary>
    /// These lookups depend on the order in which the form adds its controls; Status is the third
    /// label.
    /// </summary>
    Label Title => form.Controls.OfType<Label>().ElementAt(0);
    Label Status => form.Controls.OfType<Label>().ElementAt(2);

    static Dictionary<string, string> Options()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(OptionsKey))
            return key.GetValueNames().ToDictionary(n => n, n => (string)key.GetValue(n));
    }

    static byte[] AddIn()
    {
        using (var stream = typeof(SetupForm).Assembly.GetManifestResourceStream("ieum.xlam"))
            return new BinaryReader(stream).ReadBytes((int)stream.Length);
    }

    [Fact]
    public void WindowOpensWithTextButtonAndLogo()
    {
        Assert.Equal("이음 엑셀 추가기능 설치", form.Text);
        Assert.Equal("이음 엑셀 추가기능", Title.Text);
        Assert.StartsWith("엑셀 홈 탭에 [이음 등록] 버튼을 추가해요.", form.Controls.OfType<Label>().ElementAt(1).Text);
        Assert.Equal("설치하기", Action.Text);
        Assert.Equal(new Size(56, 56), form.Controls.OfType<PictureBox>().Single().Image.Size);
    }

    [Fact]
    public void InstallCopiesAddInAndRegistersItOnce()
    {
        Action.PerformClick();

        Assert.Equal(AddIn(), File.ReadAllBytes(target));
        using (var zip = ZipFile.OpenRead(target))
        using (var types = new StreamReader(zip.GetEntry("[Content_Types].xml").Open()))
            Assert.Contains("application/vnd.ms-excel.addin.macroEnabled.main+xml", types.ReadToEnd());
        // With no OPEN values present, the add-in is registered as OPEN with its path in quotes.
        Assert.Equal(new Dictionary<string, string> { ["OPEN"] = "\"" + target + "\"" }, Options());
        Assert.Equal("설치 완료!", Title.Text);
        Assert.Equal("닫기", Action.Text);

        using (var again = new SetupForm())
        {
            again.Show();
            // Clicking install in a second window must not add a duplicate entry, so Options still
            // holds exactly one value.
            again.Controls.OfType<Button>().Single().PerformClick();
        }
        Assert.Single(Options());
    }

    [Fact]
    public void InstallTakesFirstFreeOpenName()
    {
        // Names of mixed case show that taken names match regardless of case: open and Open1 are
        // used, so the next free name is OPEN2.
        using (var key = Registry.CurrentUser.CreateSubKey(OptionsKey))
        {
            key.SetValue("open", "\"/other/solver.xlam\"");
            key.SetValue("Open1", "\"/other/tools.xlam\"");
        }

        Action.PerformClick();

        Assert.Equal(new Dictionary<string, string>
        {
            ["open"] = "\"/other/solver.xlam\"",
            ["Open1"] = "\"/other/tools.xlam\"",
            ["OPEN2"] = "\"" + target + "\"",
        }, Options());
    }

    [Fact]
    public void FailedCopyShowsCauseAndRetryInstalls()
    {
        // ln needs the AddIns folder to exist before it can create the link.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A symlink that points at itself makes the copy throw an IOException.
        Process.Start("ln", $"-s \"{target}\" \"{target}\"").WaitForExit();

        Action.PerformClick();

        Assert.Equal(ExcelOpen, Status.Text);
        Assert.Equal(Color.FromArgb(200, 40, 40), Status.ForeColor);
        Assert.Equal("다시 시도", Action.Text);
        // The key stays empty, so nothing is registered while the copy fails.
        Assert.Empty(Options());

        // A directory at the path throws UnauthorizedAccessException, which keeps its own text.
        File.Delete(target);
        Directory.CreateDirectory(target);
        // Captures the platform's own message for the same failure, to compare with the status
        // text.
        var denied = Assert.ThrowsAny<UnauthorizedAccessException>(() => File.WriteAllBytes(target, new byte[0]));

        Action.PerformClick();

        Assert.Equal(denied.Message, Status.Text);
        Assert.Equal("다시 시도", Action.Text);
        Assert.Empty(Options());

        Directory.Delete(target);
        // With the directory gone, the third click succeeds, so the button stays usable after
        // repeated failures.
        Action.PerformClick();

        Assert.Equal("설치 완료!", Title.Text);
        Assert.Equal(AddIn(), File.ReadAllBytes(target));
        Assert.Single(Options());
    }

    [Fact]
    public void CloseAfterSuccessClosesWindow()
    {
        Action.PerformClick();
        // After success the button reads 닫기, and a second click disposes the form.
        Action.PerformClick();

        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void RunningExcelAsksForRestart()
    {
        string excel = Path.Combine(config, "EXCEL");
        // A copy of sleep named EXCEL gives a process with that name that runs for 60 seconds; the
        // finally block kills it so it does not outlive the test.
        File.Copy("/bin/sleep", excel);
        using (var running = Process.Start(excel, "60"))
            try
            {
                Action.PerformClick();

                Assert.Equal("엑셀이 켜져 있어요. 엑셀을 껐다 다시 켜면\n홈 탭 오른쪽에 [이음 등록] 버튼이 생겨요.", Status.Text);
            }
            finally { running.Kill(); }
    }
}
