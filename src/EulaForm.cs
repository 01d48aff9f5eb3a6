/*
 * Shows the licence agreement as a modal dialog and records acceptance in the saved Config, so
 * later calls pass without any window. CheckAndPromptEula is the only way in. It loads the Config,
 * builds the private form only when acceptance is missing, and saves the flag only after an OK
 * result. Each button carries its own DialogResult, so a click ends ShowDialog with that result
 * and no click handlers are needed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FennoNix
{
    /// <summary>
    /// The licence agreement, shown until it is accepted; acceptance is stored in Config.
    /// </summary>
    public class EulaForm : Form
    {
        /// <summary>
        /// Lines are joined with \r\n because a multiline WinForms TextBox breaks lines only on
        /// that pair.
        /// </summary>
        private const string EulaText =
            "FennoNix End-User License Agreement\r\n\r\n" +
            "1. FennoNix lets one mouse and keyboard drive the PCs of your desk over your local network. Use it only on PCs you may control.\r\n\r\n" +
            "2. While it runs, it reads your input and sends it, encrypted with your mesh key, to the PCs of your mesh room, and nowhere else.\r\n\r\n" +
            "3. The free tier links this PC with one other PC; a PRO license lifts that limit for its term and is for your own desk only.\r\n\r\n" +
            "4. FennoNix is provided \"as is\", without warranty of any kind.";

        /// <summary>
        /// True when accepted, now or before; false when declined or closed.
        /// </summary>
        public static bool CheckAndPromptEula()
        {
            Config config = Config.Load();
            // Once acceptance is saved, the window is never shown again for this Config.
            if (config.EulaAccepted) return true;

            // ShowDialog does not dispose the form when it closes, so the using block does.
            using (EulaForm form = new EulaForm())
            {
                // Decline, Escape and closing the window all give a result other than OK. They
                // return false without saving, so the agreement is offered again on the next call.
                if (form.ShowDialog() != DialogResult.OK) return false;
            }
            // The flag is written only after the dialog has closed, into the same Config that was
            // loaded before it opened.
            config.EulaAccepted = true;
            config.Save();
            return true;
        }

        private EulaForm()
        {
            this.Text = "FennoNix • License Agreement";
            this.Size = new Size(560, 460);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(7, 10, 20);
            this.ForeColor = Color.FromArgb(240, 245, 255);
            this.Font = new Font("Segoe UI", 9.25f);

            Label lblHead = new Label { Text = "⚡ Please read and accept the license agreement", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 240, 255), Location = new Point(20, 16), AutoSize = true };
            this.Controls.Add(lblHead);

            TextBox txtEula = new TextBox { Text = EulaText, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(20, 52), Size = new Size(505, 290), BackColor = Color.FromArgb(14, 19, 36), ForeColor = Color.FromArgb(200, 210, 230), BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(txtEula);

            Button btnAccept = new Button { Text = "I Accept", DialogResult = DialogResult.OK, Size = new Size(120, 34), Location = new Point(275, 360), BackColor = Color.FromArgb(0, 240, 255), ForeColor = Color.Black, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnAccept.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnAccept);

            Button btnDecline = new Button { Text = "Decline", DialogResult = DialogResult.Cancel, Size = new Size(120, 34), Location = new Point(405, 360), BackColor = Color.FromArgb(30, 42, 75), ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnDecline.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnDecline);

            // Enter presses I Accept and Escape presses Decline, giving the same results as the
            // clicks.
            this.AcceptButton = btnAccept;
            this.CancelButton = btnDecline;
        }
    }
}
