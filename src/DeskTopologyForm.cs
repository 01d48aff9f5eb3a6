/*
 * Shows a settings window for a multi-PC mouse and keyboard mesh and lets the user order the
 * machines left to right. The constructor builds the starting order from the saved config plus
 * this PC, builds the controls, and starts a 1.5-second timer that redraws the machine cards. Each
 * redraw adds newly seen mesh peers to the end of the order and passes the order to the engine.
 * The Left and Right buttons on each card reorder the shared list, save it and redraw. The save
 * button writes every field to the config, restarts the mesh and engine, and closes the window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FennoNix
{
    public class DeskTopologyForm : Form
    {
        /// <summary>
        /// Shared config object; machine order, room, access code and edge sensitivity are written
        /// back to it and persisted through Save.
        /// </summary>
        private Config _config;
        private FennoNixUdpMesh _mesh;
        private FennoNixEngine _engine;
        /// <summary>
        /// License shown in the license card; it is replaced only when ActivateLicense validates a
        /// new key.
        /// </summary>
        private LicenseInfo _currentLicense;

        private FlowLayoutPanel pnlMonitors;
        private TextBox txtRoomId, txtAccessCode, txtLicenseKey;
        private ComboBox cmbSensitivity;
        private Label lblLicenseStatus, lblMeshTelemetry;
        private Button btnToggleLock, btnActivateLicense, btnApplySettings, btnBuyLicense;
        private Timer refreshTimer;

        /// <summary>
        /// Left-to-right machine order, with no duplicates. Names are added but never removed, so a
        /// peer that goes offline keeps its place and its card.
        /// </summary>
        private List<string> _arrangedMachines = new List<string>();

        public DeskTopologyForm(Config config, FennoNixUdpMesh mesh, FennoNixEngine engine)
        {
            _config = config;
            _mesh = mesh;
            _engine = engine;
            _currentLicense = LicenseManager.GetCurrentLicense();

            // The saved order is a comma-joined list. Entries are trimmed and deduplicated, so "
            // A, B,A" becomes [A, B].
            if (!string.IsNullOrEmpty(_config.TopologyOrder))
            {
                foreach (var name in _config.TopologyOrder.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!_arrangedMachines.Contains(name.Trim()))
                        _arrangedMachines.Add(name.Trim());
                }
            }

            // This PC is always present, appended last if the saved order lacks it. RefreshPeersUI
            // relies on this when a count of one means no peer is known.
            if (!_arrangedMachines.Contains(Environment.MachineName))
                _arrangedMachines.Add(Environment.MachineName);

            InitializeModernUI();
            // The first draw happens here so the cards appear at once instead of after the first
            // timer tick.
            RefreshPeersUI();

            refreshTimer = new Timer();
            refreshTimer.Interval = 1500;
            // Every tick rebuilds all cards and calls SetTopologyOrder, so new peers and changed
            // resolutions appear within about 1.5 s.
            refreshTimer.Tick += (s, e) => RefreshPeersUI();
            refreshTimer.Start();

            // The lock button follows the lock however it is toggled: tray, Ctrl+Ctrl or a peer.
            _engine.OnLockChanged += UpdateLockBtn;

            // Stops the timer and unsubscribes from the engine so neither calls into this form
            // after it closes.
            FormClosing += (s, e) =>
            {
                if (refreshTimer != null) refreshTimer.Stop();
                _engine.OnLockChanged -= UpdateLockBtn;
            };
        }

        /// <summary>
        /// Builds a top bar, a scrolling middle area with three stacked cards, and a bottom bar.
        /// The cards sit at fixed y positions 10, 220 and 380, each 15 px below the previous card's
        /// height.
        /// </summary>
        private void InitializeModernUI()
        {
            this.Text = "CK Flow • Multi-PC Hardware Bridge & Desk Arranger";
            this.Size = new Size(820, 680);
            this.MinimumSize = new Size(800, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(7, 10, 20);
            this.ForeColor = Color.FromArgb(240, 245, 255);
            this.Font = new Font("Segoe UI", 9.25f);
            this.DoubleBuffered = true;

            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(12, 16, 32), Padding = new Padding(24, 12, 24, 12) };
            pnlTop.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(25, 35, 60), 1)) e.Graphics.DrawLine(p, 0, pnlTop.Height - 1, pnlTop.Width, pnlTop.Height - 1);
            };
            this.Controls.Add(pnlTop);

            Label lblHead = new Label { Text = "⚡ CK Flow Desk Topology", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 240, 255), Location = new Point(20, 12), AutoSize = true };
            pnlTop.Controls.Add(lblHead);

            Label lblSub = new Label { Text = "Sub-1ms UDP Mesh • Real-Time Multi-PC Mouse & Keyboard Bridge", Font = new Font("Segoe UI", 8.25f), ForeColor = Color.FromArgb(150, 165, 195), Location = new Point(22, 42), AutoSize = true };
            pnlTop.Controls.Add(lblSub);

            btnBuyLicense = new Button { Text = "👑 Upgrade to PRO ($9.99/yr)", Size = new Size(210, 38), Location = new Point(565, 16), BackColor = Color.FromArgb(245, 158, 11), ForeColor = Color.Black, Font = new Font("Segoe UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnBuyLicense.FlatAppearance.BorderSize = 0;
            // Tries to open the page through the shell and falls back to the plain string overload
            // if that throws.
            btnBuyLicense.Click += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://desk-bridge.example/#pricing") { UseShellExecute = true }); }
                catch { System.Diagnostics.Process.Start("https://desk-bridge.example"); }
            };
            pnlTop.Controls.Add(btnBuyLicense);

            Panel pnlMain = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 16, 20, 16) };
            this.Controls.Add(pnlMain);
            // BringToFront puts the Fill panel first in the z-order, so it is docked last and
            // takes only the space left between the top and bottom bars.
            pnlMain.BringToFront();

            int yPos = 10;

            Panel pnlVisualCard = CreateModernCard("🖥\uFE0F VIRTUAL DESK TOPOLOGY (Arrange Left to Right)", 195);
            pnlVisualCard.Location = new Point(20, yPos);
            pnlVisualCard.Width = 760;
            pnlMain.Controls.Add(pnlVisualCard);

            pnlMonitors = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, Padding = new Padding(12), BackColor = Color.FromArgb(4, 6, 14) };
            pnlVisualCard.Controls.Add(pnlMonitors);
            pnlMonitors.BringToFront();

            yPos += 210;

            Panel pnlMeshCard = CreateModernCard("🌐 MESH NETWORK & EDGE SWITCHING SETTINGS", 145);
            pnlMeshCard.Location = new Point(20, yPos);
            pnlMeshCard.Width = 760;
            pnlMain.Controls.Add(pnlMeshCard);

            Label lblRoom = new Label { Text = "Mesh Room (Same on all PCs):", Location = new Point(20, 42), AutoSize = true, ForeColor = Color.FromArgb(160, 175, 205), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            pnlMeshCard.Controls.Add(lblRoom);

            txtRoomId = new TextBox { Text = _config.RoomId, Location = new Point(20, 64), Size = new Size(160, 26), BackColor = Color.FromArgb(5, 7, 15), ForeColor = Color.FromArgb(0, 240, 255), Font = new Font("Consolas", 10f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle };
            pnlMeshCard.Controls.Add(txtRoomId);

            Label lblCode = new Label { Text = "Mesh Encryption Key:", Location = new Point(200, 42), AutoSize = true, ForeColor = Color.FromArgb(160, 175, 205), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            pnlMeshCard.Controls.Add(lblCode);

            txtAccessCode = new TextBox { Text = _config.AccessCode, Location = new Point(200, 64), Size = new Size(160, 26), BackColor = Color.FromArgb(5, 7, 15), ForeColor = Color.FromArgb(200, 160, 255), Font = new Font("Consolas", 10f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle };
            pnlMeshCard.Controls.Add(txtAccessCode);

            Label lblSen = new Label { Text = "Border Transition:", Location = new Point(380, 42), AutoSize = true, ForeColor = Color.FromArgb(160, 175, 205), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            pnlMeshCard.Controls.Add(lblSen);

            cmbSensitivity = new ComboBox { Location = new Point(380, 64), Size = new Size(150, 26), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(5, 7, 15), ForeColor = Color.White, Font = new Font("Segoe UI", 9f) };
            cmbSensitivity.Items.AddRange(new object[] { "Instant (0ms)", "Normal (50ms)", "Deliberate (150ms)" });
            // Clamps the saved value into the three list entries: 5 selects index 2 and -1 selects
            // index 0.
            cmbSensitivity.SelectedIndex = Math.Max(0, Math.Min(2, _config.EdgeSensitivity));
            pnlMeshCard.Controls.Add(cmbSensitivity);

            btnToggleLock = new Button { Size = new Size(185, 34), Location = new Point(550, 58), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnToggleLock.FlatAppearance.BorderSize = 0;
            // The button is refreshed from IsLocked after toggling. The OnLockChanged subscription
            // keeps it in step when the lock changes elsewhere.
            btnToggleLock.Click += (s, e) => { _engine.ToggleLock(); UpdateLockBtn(_engine.IsLocked); };
            UpdateLockBtn(_engine.IsLocked);
            pnlMeshCard.Controls.Add(btnToggleLock);

            Label lblLockHint = new Label { Text = "💡 Tip: Double-tap the [Ctrl] key anytime to lock mouse onto this screen during gaming or video editing.", Location = new Point(20, 108), AutoSize = true, ForeColor = Color.FromArgb(110, 125, 155), Font = new Font("Segoe UI", 8f) };
            pnlMeshCard.Controls.Add(lblLockHint);

            yPos += 160;

            // --- PRO LICENSE PANEL ---
            Panel pnlLicenseCard = CreateModernCard("🔑 PRO LICENSE & MULTI-DEVICE CAPACITY", 135);
            pnlLicenseCard.Location = new Point(20, yPos);
            pnlLicenseCard.Width = 760;
            pnlMain.Controls.Add(pnlLicenseCard);

            lblLicenseStatus = new Label { Location = new Point(20, 38), AutoSize = true, Font = new Font("Segoe UI", 9.25f, FontStyle.Bold) };
            pnlLicenseCard.Controls.Add(lblLicenseStatus);

            txtLicenseKey = new TextBox { Location = new Point(20, 68), Size = new Size(420, 26), BackColor = Color.FromArgb(5, 7, 15), ForeColor = Color.FromArgb(250, 204, 21), Font = new Font("Consolas", 9.5f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle };
            pnlLicenseCard.Controls.Add(txtLicenseKey);

            btnActivateLicense = new Button { Text = "Activate Key", Size = new Size(130, 28), Location = new Point(450, 67), BackColor = Color.FromArgb(245, 158, 11), ForeColor = Color.Black, Font = new Font("Segoe UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnActivateLicense.FlatAppearance.BorderSize = 0;
            btnActivateLicense.Click += (s, e) => ActivateLicense();
            pnlLicenseCard.Controls.Add(btnActivateLicense);

            LinkLabel lnkSupport = new LinkLabel { Text = "Need a Key or Support? WhatsApp: +1 5550100000", Location = new Point(20, 102), AutoSize = true, LinkColor = Color.FromArgb(52, 211, 153), Font = new Font("Segoe UI", 8.25f) };
            // Errors from launching the link are ignored, so a failed launch just does nothing.
            lnkSupport.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start("https://wa.me/15550100000?text=Hello+CK+Flow+Support"); } catch { }
            };
            pnlLicenseCard.Controls.Add(lnkSupport);

            // Must run after lblLicenseStatus and btnBuyLicense exist, because it writes to both.
            UpdateLicenseUI();

            // --- FOOTER ACTION BAR ---
            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 65, BackColor = Color.FromArgb(12, 16, 32), Padding = new Padding(24, 14, 24, 14) };
            pnlBottom.Paint += (s, e) => { using (Pen p = new Pen(Color.FromArgb(25, 35, 60), 1)) e.Graphics.DrawLine(p, 0, 0, pnlBottom.Width, 0); };
            this.Controls.Add(pnlBottom);

            lblMeshTelemetry = new Label { Text = "🟢 UDP Mesh Online • Port 52815 (LAN Peer Discovery Active)", ForeColor = Color.FromArgb(52, 211, 153), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(22, 22), AutoSize = true };
            pnlBottom.Controls.Add(lblMeshTelemetry);

            btnApplySettings = new Button { Text = "✓ Save & Apply Settings", Size = new Size(190, 36), Location = new Point(585, 14), BackColor = Color.FromArgb(0, 240, 255), ForeColor = Color.Black, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnApplySettings.FlatAppearance.BorderSize = 0;
            btnApplySettings.Click += (s, e) => SaveAndApply();
            pnlBottom.Controls.Add(btnApplySettings);
        }

        /// <summary>
        /// Returns a bordered, titled panel with a fixed height. The caller sets its location and
        /// width and adds its content.
        /// </summary>
        private Panel CreateModernCard(string title, int height)
        {
            Panel card = new Panel { Height = height, BackColor = Color.FromArgb(14, 19, 36), Padding = new Padding(16) };
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen p = new Pen(Color.FromArgb(30, 42, 75), 1)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
            };
            Label lbl = new Label { Text = title, ForeColor = Color.FromArgb(0, 240, 255), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(14, 10), AutoSize = true };
            card.Controls.Add(lbl);
            return card;
        }

        /// <summary>
        /// Only turns the buy button into the activated style when the license is valid. An invalid
        /// license leaves the button as it is.
        /// </summary>
        private void UpdateLicenseUI()
        {
            lblLicenseStatus.Text = _currentLicense.StatusMessage;
            lblLicenseStatus.ForeColor = _currentLicense.IsValid ? Color.FromArgb(52, 211, 153) : Color.FromArgb(200, 210, 230);
            if (_currentLicense.IsValid)
            {
                btnBuyLicense.Text = "👑 PRO Activated";
                btnBuyLicense.BackColor = Color.FromArgb(16, 185, 129);
            }
        }

        /// <summary>
        /// The key is trimmed before validation and saved only if it validates, so a rejected key
        /// leaves the stored license untouched.
        /// </summary>
        private void ActivateLicense()
        {
            string key = txtLicenseKey.Text.Trim();
            LicenseInfo info = LicenseManager.ValidateKey(key);
            if (info.IsValid)
            {
                LicenseManager.SaveLicense(key);
                _currentLicense = info;
                UpdateLicenseUI();
                MessageBox.Show("✅ " + info.StatusMessage + "\n\nPRO features and multi-device capacity unlocked successfully!", "CK Flow PRO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else { MessageBox.Show(info.StatusMessage, "License Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Sets the toggle button's text and colours from the given state. It is called directly
        /// and through the engine's OnLockChanged event.
        /// </summary>
        private void UpdateLockBtn(bool isLocked)
        {
            if (isLocked) { btnToggleLock.Text = "🔒 Gaming Locked (Ctrl+Ctrl)"; btnToggleLock.BackColor = Color.FromArgb(225, 29, 72); btnToggleLock.ForeColor = Color.White; }
            else { btnToggleLock.Text = "🔓 Flow Unlocked (Active)"; btnToggleLock.BackColor = Color.FromArgb(16, 185, 129); btnToggleLock.ForeColor = Color.Black; }
        }

        /// <summary>
        /// Rebuilds the whole monitor strip: it clears the old cards, merges in the current peers,
        /// draws one card per machine in order, and then hands the order to the engine.
        /// </summary>
        private void RefreshPeersUI()
        {
            // The timer can tick before setup finishes or after the form is gone, so a missing or
            // disposed panel skips the redraw.
            if (pnlMonitors == null || pnlMonitors.IsDisposed) return;
            // Suspending layout batches the removal and re-adding of every card into one layout
            // pass.
            pnlMonitors.SuspendLayout();
            while (pnlMonitors.Controls.Count > 0) DisposeCard(pnlMonitors.Controls[0]);

            // Peers not yet in the order are appended on the right, in the order the peer
            // collection lists its keys.
            var peers = _mesh.GetPeers();
            foreach (string peerName in peers.Keys)
            {
                if (!_arrangedMachines.Contains(peerName)) _arrangedMachines.Add(peerName);
            }

            for (int i = 0; i < _arrangedMachines.Count; i++)
            {
                string machineName = _arrangedMachines[i];
                bool isHost = (machineName == Environment.MachineName);
                // Default size for machines in the saved order that are not currently peers.
                int w = 1920, h = 1080;

                if (isHost)
                {
                    // This PC reports its primary screen size. Peers report the size they
                    // announced over the mesh.
                    w = Screen.PrimaryScreen.Bounds.Width;
                    h = Screen.PrimaryScreen.Bounds.Height;
                }
                else if (peers.ContainsKey(machineName))
                {
                    w = peers[machineName].ScreenWidth;
                    h = peers[machineName].ScreenHeight;
                }

                Panel monCard = CreateMonitorCard(machineName, w, h, isHost, i, _arrangedMachines.Count);
                pnlMonitors.Controls.Add(monCard);
            }

            // The order always holds this PC, so a count of one means no peer is known yet. In
            // that case a dashed placeholder explains how to join with the current room id.
            if (_arrangedMachines.Count == 1)
            {
                Panel pnlWaiting = new Panel { Size = new Size(260, 135), BackColor = Color.FromArgb(10, 14, 28), Margin = new Padding(8) };
                pnlWaiting.Paint += (s, e) =>
                {
                    using (Pen dashPen = new Pen(Color.FromArgb(40, 50, 80), 1) { DashStyle = DashStyle.Dash })
                        e.Graphics.DrawRectangle(dashPen, 0, 0, pnlWaiting.Width - 1, pnlWaiting.Height - 1);
                };
                Label lblAdd = new Label { Text = "➕ Connect Secondary PC", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 240, 255), Location = new Point(14, 16), AutoSize = true };
                pnlWaiting.Controls.Add(lblAdd);
                Label lblIns = new Label { Text = "Open FennoNix.exe on your second PC with room '" + _config.RoomId + "' to automatically join your desk mesh.", Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(140, 155, 185), Location = new Point(14, 45), Size = new Size(230, 70) };
                pnlWaiting.Controls.Add(lblIns);
                pnlMonitors.Controls.Add(pnlWaiting);
            }

            pnlMonitors.ResumeLayout();
            // Pushed on every refresh, so peers discovered since the last save already join the
            // engine's order without pressing save.
            _engine.SetTopologyOrder(_arrangedMachines);
        }

        // Disposes a card with its child controls and the fonts set on them; Controls.Clear frees neither.
        private static void DisposeCard(Control card)
        {
            while (card.Controls.Count > 0) DisposeCard(card.Controls[0]);
            // Font returns the parent's font when none was set on the control, so only a font set
            // on this control differs and is disposed after it. Children are disposed first, and
            // disposing a control removes it from its parent's Controls, so the loops end.
            Font own = card.Font != card.Parent.Font ? card.Font : null;
            card.Dispose();
            if (own != null) own.Dispose();
        }

        /// <summary>
        /// Builds one machine card: a position label, the name, the resolution, and move buttons.
        /// The leftmost card gets no Left button and the rightmost no Right button.
        /// </summary>
        private Panel CreateMonitorCard(string title, int w, int h, bool isHost, int index, int totalCount)
        {
            // This PC's card and border use cyan tones, peers use purple.
            Panel pnl = new Panel { Size = new Size(200, 135), BackColor = isHost ? Color.FromArgb(16, 26, 52) : Color.FromArgb(20, 18, 42), Margin = new Padding(8) };
            pnl.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color borderClr = isHost ? Color.FromArgb(0, 240, 255) : Color.FromArgb(168, 85, 247);
                using (Pen p = new Pen(borderClr, 1.5f)) e.Graphics.DrawRectangle(p, 0, 0, pnl.Width - 1, pnl.Height - 1);
            };

            // Index 0 is always "Leftmost" even when it is the only card. With three machines the
            // labels are Leftmost, Center and Rightmost.
            string posLabel = index == 0 ? "Leftmost Screen" : (index == totalCount - 1 ? "Rightmost Screen" : "Center Position");
            Label lblPos = new Label { Text = string.Format("#{0} • {1}", index + 1, posLabel), ForeColor = isHost ? Color.FromArgb(0, 240, 255) : Color.FromArgb(216, 180, 254), Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(0, 0, 0, 80) };
            pnl.Controls.Add(lblPos);

            Label lblName = new Label { Text = (isHost ? "🖥\uFE0F [THIS PC]\n" : "💻 ") + title, ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleCenter };
            pnl.Controls.Add(lblName);

            // Non-positive sizes, such as a peer that sent none, are shown as 1920x1080.
            Label lblSub = new Label { Text = string.Format("Resolution: {0}x{1}", w > 0 ? w : 1920, h > 0 ? h : 1080), ForeColor = Color.FromArgb(140, 155, 185), Font = new Font("Segoe UI", 7.5f), Dock = DockStyle.Top, Height = 18, TextAlign = ContentAlignment.MiddleCenter };
            pnl.Controls.Add(lblSub);

            Panel pnlActions = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(6, 2, 6, 4) };
            pnl.Controls.Add(pnlActions);

            if (index > 0)
            {
                Button btnLeft = new Button { Text = "◀ Left", Width = 85, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 42, 75), ForeColor = Color.White, Font = new Font("Segoe UI", 8f, FontStyle.Bold), Cursor = Cursors.Hand };
                btnLeft.FlatAppearance.BorderSize = 0;
                // The click handler keeps the index the card was built with. Every move rebuilds
                // all cards, so indexes stay current.
                int idx = index;
                btnLeft.Click += (s, e) => MoveMachine(idx, idx - 1);
                pnlActions.Controls.Add(btnLeft);
            }
            if (index < totalCount - 1)
            {
                Button btnRight = new Button { Text = "Right ▶", Width = 85, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 42, 75), ForeColor = Color.White, Font = new Font("Segoe UI", 8f, FontStyle.Bold), Cursor = Cursors.Hand };
                btnRight.FlatAppearance.BorderSize = 0;
                int idx = index;
                btnRight.Click += (s, e) => MoveMachine(idx, idx + 1);
                pnlActions.Controls.Add(btnRight);
            }
            return pnl;
        }

        /// <summary>
        /// Moves one name to a new index and persists the order at once. Out-of-range indexes are
        /// ignored. Example: [A, B, C] with MoveMachine(2, 1) removes C to give [A, B], inserts it
        /// at 1 to give [A, C, B], and saves "A,C,B".
        /// </summary>
        private void MoveMachine(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= _arrangedMachines.Count) return;
            if (toIndex < 0 || toIndex >= _arrangedMachines.Count) return;
            string name = _arrangedMachines[fromIndex];
            _arrangedMachines.RemoveAt(fromIndex);
            _arrangedMachines.Insert(toIndex, name);
            _config.TopologyOrder = string.Join(",", _arrangedMachines);
            _config.Save();
            // Redraws at once instead of waiting for the timer, which also passes the new order to
            // the engine.
            RefreshPeersUI();
        }

        /// <summary>
        /// Saves the config before restarting the mesh, so the room and access code it starts with
        /// match what is stored.
        /// </summary>
        private void SaveAndApply()
        {
            _config.RoomId = txtRoomId.Text.Trim();
            _config.AccessCode = txtAccessCode.Text.Trim();
            _config.EdgeSensitivity = cmbSensitivity.SelectedIndex;
            _config.TopologyOrder = string.Join(",", _arrangedMachines);
            _config.Save();
            // The mesh starts with the trimmed values just saved, so text typed into the boxes
            // takes effect only through this button.
            _mesh.Start(_config.RoomId, _config.AccessCode);
            _engine.SetTopologyOrder(_arrangedMachines);
            _engine.Start();
            MessageBox.Show("✅ CK Flow settings and monitor positions saved successfully!", "CK Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing runs the FormClosing handler, which stops the refresh timer and drops the
            // lock event subscription.
            Close();
        }
    }
}
