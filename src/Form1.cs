/*
 * Runs a small window for one UniqueID that enrols and verifies fingerprints against the NBioFir
 * table on SQL Server. The constructor builds the connection string and lays out the controls.
 * Load creates the NBio wrapper, attaches Verify to its onFinger event and turns auto-on on;
 * FormClosed turns it off and disposes it. Every database step opens its own connection and goes
 * through Command, which binds @UniqueID to this form's ID. Enrolment reads the stored FIR, passes
 * it to NBio and then updates or inserts the row; verification, started by the button or by
 * onFinger, compares the stored FIR with the captured one and reports on lblStatus.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace NBioInterop
{
    public class Form1 : Form
    {
        /// <summary>
        /// Built once in the constructor; each handler opens and closes a new connection with it.
        /// </summary>
        private string m_connection;
        private string m_uid;
        private int m_sec;
        /// <summary>
        /// Upper limit on fingers, passed to EnrollFir on every enrolment.
        /// </summary>
        private int m_maxfinger;
        /// <summary>
        /// Only set in Form1_Load, so the button handlers and FormClosed depend on the window
        /// having been shown first.
        /// </summary>
        private NBio m_nbio;
        /// <summary>
        /// A field because every handler writes its outcome here; its Name lets callers find it as
        /// Controls["lblStatus"].
        /// </summary>
        private Label lblStatus = new Label();

        public Form1(string Server, string Login, string Password, string SQLDB, string UID, int SEC, int MaxFinger)
        {
            // The builder quotes each value, so a password containing ';' or '=' cannot be read as
            // extra keywords.
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = Server;
            csb.InitialCatalog = SQLDB;
            csb.UserID = Login;
            csb.Password = Password;
            m_connection = csb.ConnectionString;
            m_uid = UID;
            m_sec = SEC;
            m_maxfinger = MaxFinger;

            Text = "NBioInterop";
            ClientSize = new Size(360, 150);
            Label lblUID = new Label();
            // Control names act as keys for Controls[...] lookups.
            lblUID.Name = "lblUID";
            lblUID.Text = "Identificador: " + UID;
            lblUID.SetBounds(10, 10, 340, 20);
            Button btnEnroll = new Button();
            btnEnroll.Name = "btnEnroll";
            btnEnroll.Text = "Cadastrar digitais";
            btnEnroll.SetBounds(10, 40, 165, 30);
            btnEnroll.Click += new EventHandler(btnEnroll_Click);
            Button btnVerify = new Button();
            btnVerify.Name = "btnVerify";
            btnVerify.Text = "Verificar digital";
            btnVerify.SetBounds(185, 40, 165, 30);
            btnVerify.Click += new EventHandler(btnVerify_Click);
            lblStatus.Name = "lblStatus";
            lblStatus.Text = "Pronto.";
            lblStatus.SetBounds(10, 80, 340, 60);
            Controls.AddRange(new Control[] { lblUID, btnEnroll, btnVerify, lblStatus });

            Load += new EventHandler(Form1_Load);
            FormClosed += new FormClosedEventHandler(Form1_FormClosed);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            m_nbio = new NBio();
            m_nbio.SecurityLevel = m_sec;
            m_nbio.Init();
            // The handler is attached before auto-on is switched on, so it is already in place
            // when auto-on starts.
            m_nbio.onFinger += new NBio._onFinger(Verify);
            m_nbio.UseAutoOn = true;
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_nbio.UseAutoOn = false;
            m_nbio.Dispose();
        }

        /// <summary>
        /// All SQL built here is limited to the form's one UniqueID; callers add their own further
        /// parameters.
        /// </summary>
        private SqlCommand Command(SqlConnection con, string sql)
        {
            SqlCommand cmd = new SqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@UniqueID", m_uid);
            return cmd;
        }

        /// <summary>
        /// ExecuteScalar gives null when no row exists and DBNull when TextFir is NULL; 'as string'
        /// turns both into null and ?? then into "", so "" means nothing is stored.
        /// </summary>
        private string StoredFir(SqlConnection con)
        {
            object stored = Command(con, "SELECT TextFir FROM NBioFir WHERE UniqueID = @UniqueID").ExecuteScalar();
            return stored as string ?? "";
        }

        private void btnEnroll_Click(object sender, EventArgs e)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(m_connection))
                {
                    con.Open();
                    // The wrapper gets the stored FIR (or ""), 0, the finger limit and this form;
                    // false leaves the row unchanged.
                    if (!m_nbio.EnrollFir(StoredFir(con), 0, m_maxfinger, this))
                    {
                        lblStatus.Text = "Cadastro não realizado.";
                        return;
                    }
                    // UPDATE runs first; if it affects 0 rows, no row exists for this ID yet, and
                    // the same command with its four parameters is reused for INSERT. A first
                    // enrolment therefore inserts, and a second updates 1 row.
                    SqlCommand cmd = Command(con, "UPDATE NBioFir SET TextFir = @TextFir, ByteFir = @ByteFir, TemplateCount = @TemplateCount WHERE UniqueID = @UniqueID");
                    cmd.Parameters.AddWithValue("@TextFir", m_nbio.TextFir);
                    cmd.Parameters.AddWithValue("@ByteFir", m_nbio.ByteFir);
                    cmd.Parameters.AddWithValue("@TemplateCount", m_nbio.TemplateCount);
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        cmd.CommandText = "INSERT INTO NBioFir (UniqueID, TextFir, ByteFir, TemplateCount) VALUES (@UniqueID, @TextFir, @ByteFir, @TemplateCount)";
                        cmd.ExecuteNonQuery();
                    }
                    lblStatus.Text = "Digitais cadastradas: " + m_nbio.TemplateCount + " modelos.";
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Erro: " + ex.Message;
            }
        }

        private void btnVerify_Click(object sender, EventArgs e)
        {
            // An empty result counts as no capture, so Verify is not called.
            string captured = m_nbio.Extract(0);
            if (captured == "")
                lblStatus.Text = "Nenhuma digital capturada.";
            else
                Verify(captured);
        }

        /// <summary>
        /// Shared by the Verify button and the onFinger event. The connection is closed before
        /// matching, so the comparison runs without holding it.
        /// </summary>
        private void Verify(string CapturedPrint)
        {
            try
            {
                string stored;
                using (SqlConnection con = new SqlConnection(m_connection))
                {
                    con.Open();
                    stored = StoredFir(con);
                }
                if (stored == "")
                    lblStatus.Text = "Nenhuma digital cadastrada para " + m_uid + ".";
                else if (m_nbio.VerifyMatch(stored, CapturedPrint))
                    lblStatus.Text = "Digital confere.";
                else
                    lblStatus.Text = "Digital não confere.";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Erro: " + ex.Message;
            }
        }
    }
}
