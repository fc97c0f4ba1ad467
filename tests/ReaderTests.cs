/*
 * xUnit tests that drive freader.reader against the DPUruNet stub. Each test gets its own reader
 * folder, where an image put in it is read as a finger, and an output folder that is also the
 * current directory. Each reader call is expected to return only once its dialog closes, so Run
 * closes that dialog from a timer. Dispose restores the process-wide settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// One class: the reader list (DPURUNET_READERS) and the current folder are process-wide.
public class ReaderTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lector-" + Guid.NewGuid().ToString("N"));
    private readonly string _dir;
    private readonly string _oldCurrent = Environment.CurrentDirectory;
    private readonly freader.reader _reader = new freader.reader();
    private string _shown; // what the last dialog's label showed when it was closed

    public ReaderTests()
    {
        // Ends in a slash because output paths are built by plain concatenation, as in _dir +
        // "huella.xml".
        _dir = _folder + "-out/";
        Directory.CreateDirectory(_folder);
        Directory.CreateDirectory(_dir);
        // count.txt and error.txt are read by relative path, so they are expected in _dir.
        Environment.CurrentDirectory = _dir;
        Environment.SetEnvironmentVariable("DPURUNET_READERS", _folder);
        _reader.dirName(_dir);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldCurrent;
        Environment.SetEnvironmentVariable("DPURUNET_READERS", null);
        Directory.Delete(_folder, true);
        Directory.Delete(_dir, true);
    }

    // A finger: grey stripes that differ with seed; seed 0 gives a blank (white) image.
    private Bitmap Finger(int seed, int width = 120)
    {
        Bitmap bmp = new Bitmap(width, 60);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // Stripes are 3 pixels wide every 6, grey x * seed % 120, so every stripe is darker
            // than 128. At width 120 that is 20 stripes, 60 of 120 columns, well over the stub's
            // one-tenth dark minimum. Seed 3 gives greys 0, 18, 36 and so on, and seed 5 gives 0,
            // 30, 60.
            for (int x = 0; seed != 0 && x < width; x += 6)
                g.FillRectangle(new SolidBrush(Color.FromArgb(x * seed % 120, x * seed % 120, x * seed % 120)), x, 0, 3, 60);
        }
        return bmp;
    }

    // Puts the image on the reader: saved aside, then moved into its folder.
    private void Place(string name, Bitmap bmp)
    {
        // Saving elsewhere and then moving keeps the reader's polling from meeting a half-written
        // file.
        string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        bmp.Save(temp);
        File.Move(temp, Path.Combine(_folder, name));
    }

    // Runs a call that shows a dialog and closes the dialog one tick after done() holds
    // (or after ten seconds).
    private void Run(Func<bool> done, Action call)
    {
        bool ready = false;
        DateTime limit = DateTime.Now.AddSeconds(10);
        // This is a WinForms timer, so its ticks run on the message loop of the dialog that call()
        // shows, on this same thread.
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                // done() is not polled until a dialog is up.
                if (Application.OpenForms.Count == 0)
                    return;
                // The time limit makes a stuck call fail on the test's asserts instead of hanging.
                if (ready || DateTime.Now > limit)
                {
                    Form form = Application.OpenForms[0];
                    // Read before closing; Single() requires each dialog to have exactly one
                    // Label.
                    _shown = form.Controls.OfType<Label>().Single().Text;
                    form.Close();
                }
                ready = done();
            };
            timer.Start();
            call();
        }
    }

    private string Enroll(params int[] seeds)
    {
        // The stub takes files in ordinal name order, so the fingers are read in the order of the
        // seeds.
        for (int i = 0; i < seeds.Length; i++)
            Place(i + ".png", Finger(seeds[i]));
        File.Delete("count.txt");
        string xml = null;
        // count.txt is deleted first so that a count left by an earlier call cannot end the wait
        // before it reads 4.
        Run(() => File.Exists("count.txt") && File.ReadAllText("count.txt") == "4", () => xml = _reader.Enrollment());
        return xml;
    }

    private bool Verify(string template, Func<bool> done)
    {
        bool result = true;
        Run(done, () => result = _reader.Verification(template));
        return result;
    }

    private static string Base64(string text)
    {
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void GetReaderNamesTheReaderFolder()
    {
        Environment.SetEnvironmentVariable("DPURUNET_READERS", null);
        Assert.Equal("", _reader.getReader());
        Environment.SetEnvironmentVariable("DPURUNET_READERS", _folder);
        Assert.Equal(_folder, _reader.getReader());
    }

    [Fact]
    public void CaptureWritesTemplateAndGreyBitmap()
    {
        Bitmap finger = Finger(7, 357);
        Place("a.png", finger);
        Run(() => File.Exists(_dir + "huella.xml"), _reader.Capture);

        Assert.NotNull(DPUruNet.Fmd.DeserializeXml(File.ReadAllText(_dir + "huella.xml")));
        using (Bitmap saved = new Bitmap(_dir + "huella.bmp"))
        {
            Assert.Equal(finger.Size, saved.Size);
            // Stripe pixels have R = G = B, so the saved grey value (R + G + B) / 3 equals R; for
            // example, (18, 18, 18) stays 18.
            for (int y = 0; y < finger.Height; y++)
                for (int x = 0; x < finger.Width; x++)
                    Assert.Equal(finger.GetPixel(x, y).R, saved.GetPixel(x, y).R);
        }
    }

    [Fact]
    public void EnrollmentReturnsTheTemplateItWritesAndNullForAMixedSetOrNoReader()
    {
        string xml = Enroll(3, 3, 3, 3);
        Assert.Equal(File.ReadAllText(_dir + "huella.xml"), xml);
        Assert.NotNull(DPUruNet.Fmd.DeserializeXml(xml));
        Assert.True(File.Exists(_dir + "huella.bmp"));

        File.Delete(_dir + "huella.xml");
        // Seed 5's features differ from seed 3's. In the stub, even a summed difference of 1
        // scores int.MaxValue / 65280, about 32896, which is above its limit of about 21474, so
        // the set is refused after all four captures.
        Assert.Null(Enroll(3, 3, 5, 3));
        Assert.Equal("4", File.ReadAllText("count.txt"));
        Assert.Equal("Matriculado fallo, intentar de nuevo.", File.ReadAllText("error.txt"));
        Assert.False(File.Exists(_dir + "huella.xml"));

        Environment.SetEnvironmentVariable("DPURUNET_READERS", null);
        string none = "";
        // done() holds at once, so the dialog only has to show its error before it is closed.
        Run(() => true, () => none = _reader.Enrollment());
        Assert.Null(none);
        Assert.Equal("No se pudo abrir el lector.", _shown);
    }

    [Fact]
    public void VerificationMatchesOnlyTheEnrolledFinger()
    {
        string template = Base64(Enroll(3, 3, 3, 3));
        Place("a.png", Finger(3));
        Assert.True(Verify(template, () => File.Exists(_dir + "huella.rsp")));
        Assert.Equal("OK", File.ReadAllText(_dir + "huella.rsp"));

        File.Delete(_dir + "huella.rsp");
        Place("a.png", Finger(5));
        Assert.False(Verify(template, () => File.Exists(_dir + "huella.rsp")));
        Assert.Equal("NO", File.ReadAllText(_dir + "huella.rsp"));
    }

    [Fact]
    public void VerificationSkipsABlankCaptureAndRefusesBadTemplates()
    {
        string template = Base64(Enroll(3, 3, 3, 3));
        Place("a.png", Finger(0));
        bool rspAfterBlank = true;
        int ticks = 0;
        Assert.True(Verify(template, () =>
        {
            // ticks counts only once a.png is gone, that is, after the stub has consumed the blank
            // capture. Five ticks later, huella.rsp must not exist yet, and b.png is placed.
            if (File.Exists(Path.Combine(_folder, "a.png")) || ++ticks < 5)
                return false;
            if (ticks == 5)
            {
                rspAfterBlank = File.Exists(_dir + "huella.rsp");
                Place("b.png", Finger(3));
            }
            return File.Exists(_dir + "huella.rsp");
        }));
        Assert.False(rspAfterBlank);

        File.Delete(_dir + "huella.rsp");
        Place("c.png", Finger(3));
        foreach (string bad in new[] { "no es Base64", Base64("no es XML") })
        {
            ticks = 0;
            Assert.False(Verify(bad, () => ++ticks > 5));
            // The label must show the same message that decoding and parsing this input throws,
            // since the Verification dialog catches the exception and shows its message.
            Exception expected = Record.Exception(() => DPUruNet.Fmd.DeserializeXml(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(bad))));
            Assert.Equal(expected.Message, _shown);
        }
        Assert.False(File.Exists(_dir + "huella.rsp"));
        // c.png still waiting shows that neither bad template led to a capture.
        Assert.True(File.Exists(Path.Combine(_folder, "c.png")));
    }
}
