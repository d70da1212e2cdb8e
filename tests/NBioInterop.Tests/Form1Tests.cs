using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NBioInterop.Tests
{
    // The stand-in SQL Server on a free port, ended by its own process.
    public class SqlServer : IDisposable
    {
        /// <summary>
        /// The last space-separated word of the script's first output line.
        /// </summary>
        public readonly string Server;
        private readonly Process m_process;

        public SqlServer()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build output to the folder that holds "stubs", so the relative
            // paths in the script command resolve.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            ProcessStartInfo start = new ProcessStartInfo("python3", "stubs/sqlserver/sqlserver.py 0 src/NBioFir.sql");
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_process = Process.Start(start);
            // ReadLine blocks until the script prints its first line, so the server is up before
            // any test connects.
            Server = m_process.StandardOutput.ReadLine().Split(' ').Last();
        }

        public object Read(string column, string uid)
        {
            using (SqlConnection con = new SqlConnection("Data Source=" + Server + ";User ID=sa;Password=pw"))
            {
                con.Open();
                // The column is concatenated because callers pass expressions such as COUNT(*);
                // the UniqueID stays a parameter.
                SqlCommand cmd = new SqlCommand("SELECT " + column + " FROM NBioFir WHERE UniqueID = @UniqueID", con);
                cmd.Parameters.AddWithValue("@UniqueID", uid);
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose() { m_process.Kill(); }
    }

    public class Form1Tests : IClassFixture<SqlServer>, IDisposable
    {
        private readonly SqlServer m_sql;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and
        /// UniqueID and no rows are shared.
        /// </summary>
        private readonly string m_fingers = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string m_uid = Guid.NewGuid().ToString();

        public Form1Tests(SqlServer sql)
        {
            m_sql = sql;
            Directory.CreateDirectory(m_fingers);
            Environment.SetEnvironmentVariable("NBIOBSP_FINGERS", m_fingers);
            // By default one scanner with name ID 1 is plugged; tests change this before Show when
            // they need a different setup.
            Plug("1");
        }

        public void Dispose()
        {
            // Closing fires each form's FormClosed, which disposes its NBio before the finger
            // folder goes away.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Close();
            Directory.Delete(m_fingers, true);
        }

        private static void Plug(string device) { Environment.SetEnvironmentVariable("NBIOBSP_DEVICE", device); }

        private byte[] Lay(int finger)
        {
            // Byte i is i*finger cut to a byte: finger 3 gives 0,3,6,... and finger 7 gives
            // 0,7,14,..., so different fingers never match.
            byte[] template = Enumerable.Range(0, 300).Select(i => (byte)(i * finger)).ToArray();
            File.WriteAllBytes(Path.Combine(m_fingers, finger.ToString()), template);
            return template;
        }

        private void Lift(int finger) { File.Delete(Path.Combine(m_fingers, finger.ToString())); }

        private Form1 Show(string server = null)
        {
            // Security level 5 and at most 2 fingers.
            Form1 form = new Form1(server ?? m_sql.Server, "sa", "pw", "NBio", m_uid, 5, 2);
            form.Show();
            return form;
        }

        private static string Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
            // Click handlers run synchronously, so the status already holds the result.
            return form.Controls["lblStatus"].Text;
        }

        private static string Pump(Control status, int milliseconds)
        {
            // Lets queued messages and timers run on this thread for the given time, checking
            // every 20 ms.
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(20))
                Application.DoEvents();
            return status.Text;
        }

        [Fact]
        public void Main_OpensTheWindowForTheUniqueIDOnItsCommandLine()
        {
            string shown = null;
            // Takes the lblUID text once the window is idle and then closes it, so the entry
            // point's message loop returns. Checking shown stops this from repeating.
            EventHandler idle = (s, e) =>
            {
                Form form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                if (form == null || shown != null)
                    return;
                shown = form.Controls["lblUID"].Text;
                form.Close();
            };
            Application.Idle += idle;
            // The arguments mix cases and include a non-numeric MaxFinger; the window is still
            // expected to open, showing the UniqueID with its own casing.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { "/server:" + m_sql.Server, "/UNIQUEID:AbC-" + m_uid, "/MaxFinger:x" } });
            Application.Idle -= idle;
            Assert.Equal("Identificador: AbC-" + m_uid, shown);
        }

        [Fact]
        public void Enrol_SavesTwoSlotsAFingerAndUpdatesTheSameRow()
        {
            byte[] three = Lay(3), seven = Lay(7);
            Form1 form = Show();

            // Two fingers with two samples each are expected to give 4 templates.
            Assert.Equal("Digitais cadastradas: 4 modelos.", Click(form, "btnEnroll"));
            Assert.Equal(4, m_sql.Read("TemplateCount", m_uid));
            byte[] fir = (byte[])m_sql.Read("ByteFir", m_uid);
            // 8080 = 20 × 404. The first four 404-byte slots hold fingers 3, 3, 7, 7; for example
            // slot 2 must start 2,7,1,0 followed by seven's 300 bytes, and every byte after slot 3
            // must be zero.
            Assert.Equal(8080, fir.Length);
            for (int slot = 0; slot < 4; slot++)
            {
                IEnumerable<byte> expected = new byte[] { 2, (byte)(slot < 2 ? 3 : 7), (byte)(slot % 2 + 1), 0 }.Concat(slot < 2 ? three : seven);
                Assert.Equal(expected, fir.Skip(slot * 404).Take(304));
            }
            Assert.All(fir.Skip(4 * 404), b => Assert.Equal(0, b));

            // The second enrolment updates the row: an INSERT would break its primary key.
            Assert.Equal("Digitais cadastradas: 4 modelos.", Click(form, "btnEnroll"));
            Assert.Equal(1, m_sql.Read("COUNT(*)", m_uid));
        }

        [Fact]
        public void Verify_SaysWhetherTheCapturedFingerIsThePersons()
        {
            Lay(3);
            Form1 form = Show();
            // Before enrolment no row exists, so Verify reports that nothing is stored.
            Assert.Equal("Nenhuma digital cadastrada para " + m_uid + ".", Click(form, "btnVerify"));
            Click(form, "btnEnroll");

            Assert.Equal("Digital confere.", Click(form, "btnVerify"));
            // Swapping finger 3 for finger 2 changes the captured template, so it no longer
            // matches.
            Lift(3);
            Lay(2);
            Assert.Equal("Digital não confere.", Click(form, "btnVerify"));
        }

        [Fact]
        public void WithoutAScanner_NothingIsEnrolledOrCaptured()
        {
            Lay(3);
            // With the variable unset the stub lists no scanner; nothing may be enrolled or
            // captured, and ExecuteScalar finds no row.
            Plug(null);
            Form1 form = Show();
            Assert.Equal("Cadastro não realizado.", Click(form, "btnEnroll"));
            Assert.Equal("Nenhuma digital capturada.", Click(form, "btnVerify"));
            Assert.Null(m_sql.Read("TextFir", m_uid));
        }

        [Fact]
        public void AnUnreachableServer_ShowsAnErrorAndTheWindowStays()
        {
            Lay(3);
            // Nothing is expected to listen on port 1, so the connection fails inside the caught
            // block and the window stays open.
            Form1 form = Show("127.0.0.1,1");
            Assert.StartsWith("Erro: ", Click(form, "btnEnroll"));
            Assert.True(form.Visible);
        }

        [Theory]
        [InlineData("4", "Digital confere.")]
        [InlineData("4,4", "Digital confere.")]
        [InlineData("5", "Digitais cadastradas: 2 modelos.")]
        public void AutoOn_VerifiesALaidFingerOnlyOnDevice4_UntilTheWindowCloses(string device, string status)
        {
            // Only device name ID 4, alone or twice, is expected to verify the laid finger within
            // 2.5 s after enrolment; with 5 the enrolment message stays.
            Lay(3);
            Plug(device);
            Form1 form = Show();
            Control label = form.Controls["lblStatus"];
            Click(form, "btnEnroll");
            Assert.Equal(status, Pump(label, 2500));

            form.Close();
            // Once the window is closed, auto-on must not write to the label again.
            label.Text = "";
            Assert.Equal("", Pump(label, 1500));

            // Disposed while polling, NBio stops its own timer.
            NBio nbio = new NBio();
            nbio.Init();
            nbio.UseAutoOn = true;
            nbio.Dispose();
            Pump(label, 1500);
        }
    }
}
