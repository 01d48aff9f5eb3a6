/*
 * Runs a tray-only Windows Forms app. Program.Main takes a named mutex so only one copy runs,
 * shows the EULA prompt, then hands the message loop to FennoNixContext. The context loads Config,
 * creates the UDP mesh and passes it to the engine, and builds the tray menu. It then starts the
 * mesh with the room id and access code before starting the engine. Engine events update the lock
 * checkmark and show balloons, and Exit disposes the engine, the mesh and the icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace FennoNix
{
    /// <summary>
    /// Because an ApplicationContext keeps the message loop alive without a main form, the app
    /// lives only in the tray until Exit calls Application.Exit.
    /// </summary>
    public class FennoNixContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem statusMenuItem;
        private ToolStripMenuItem lockMenuItem;
        private ToolStripMenuItem autoStartMenuItem;
        
        private Config config;
        private FennoNixUdpMesh flowMesh;
        private FennoNixEngine flowEngine;
        private DeskTopologyForm topologyForm;

        public FennoNixContext()
        {
            // Load config & initialize networking
            config = Config.Load();
            flowMesh = new FennoNixUdpMesh();
            flowEngine = new FennoNixEngine(flowMesh);

            // The tray must exist before the event handlers below run, because they use notifyIcon
            // and lockMenuItem, which are created here.
            InitializeTray();
            
            // Start mesh discovery & events
            flowMesh.Start(config.RoomId, config.AccessCode);
            flowEngine.Start();

            // Handle active target change tray balloon
            flowEngine.OnActiveTargetChanged += (target) =>
            {
                // A null target shows nothing; only a non-null name produces the 1.5-second
                // balloon.
                if (target != null)
                {
                    notifyIcon.ShowBalloonTip(1500, "CK Flow Active 🖱️", "Controlling " + target + "\nMove mouse left to return.", ToolTipIcon.Info);
                }
            };

            // Handle lock change
            flowEngine.OnLockChanged += (isLocked) =>
            {
                // The lock item's Checked is never set by its own click, so this handler is the
                // one place the checkmark follows the engine's lock state.
                lockMenuItem.Checked = isLocked;
                notifyIcon.ShowBalloonTip(1500, "CK Flow", isLocked ? "🔒 Mouse Locked (Gaming Mode)" : "🔓 Mouse Unlocked (Flow Active)", ToolTipIcon.Info);
            };
        }

        private void InitializeTray()
        {
            contextMenu = new ContextMenuStrip();
            contextMenu.Font = new Font("Segoe UI", 9f);
            contextMenu.BackColor = Color.FromArgb(18, 22, 34);
            contextMenu.ForeColor = Color.FromArgb(230, 235, 250);
            contextMenu.ShowImageMargin = false;

            // Status Item
            statusMenuItem = new ToolStripMenuItem("🟢 CK Flow: " + config.RoomId);
            statusMenuItem.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            statusMenuItem.ForeColor = Color.FromArgb(0, 240, 255);
            // The item is disabled so the room label acts as a non-clickable header.
            statusMenuItem.Enabled = false;
            contextMenu.Items.Add(statusMenuItem);
            
            contextMenu.Items.Add(new ToolStripSeparator());

            // Open Desk Topology
            ToolStripMenuItem topoItem = new ToolStripMenuItem("🖥️ Open Desk Topology & Settings...", null, (s, e) =>
            {
                ShowTopology();
            });
            topoItem.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            contextMenu.Items.Add(topoItem);

            // Lock Mouse
            lockMenuItem = new ToolStripMenuItem("🔒 Lock Mouse to Screen (Double-tap Ctrl)", null, (s, e) =>
            {
                // The click only asks the engine to toggle; the checkmark changes when
                // OnLockChanged reports back.
                flowEngine.ToggleLock();
            });
            contextMenu.Items.Add(lockMenuItem);

            contextMenu.Items.Add(new ToolStripSeparator());

            // Start with Windows
            autoStartMenuItem = new ToolStripMenuItem("🚀 Start with Windows", null, (s, e) =>
            {
                // The flag is flipped and saved at once, and the checkmark is then read back from
                // config, so the menu and the stored value agree.
                config.AutoStart = !config.AutoStart;
                config.Save();
                autoStartMenuItem.Checked = config.AutoStart;
            });
            autoStartMenuItem.Checked = config.AutoStart;
            contextMenu.Items.Add(autoStartMenuItem);

            // Exit
            ToolStripMenuItem exitItem = new ToolStripMenuItem("❌ Exit CK Flow", null, (s, e) =>
            {
                Exit();
            });
            contextMenu.Items.Add(exitItem);

            notifyIcon = new NotifyIcon()
            {
                Icon = CreateTrayIcon(),
                ContextMenuStrip = contextMenu,
                Text = "CK Flow • Multi-PC Mouse & Keyboard Mesh",
                Visible = true
            };

            notifyIcon.DoubleClick += (s, e) => ShowTopology();
        }

        private void ShowTopology()
        {
            // A single form is reused. A closed form becomes disposed, so a fresh one is built
            // with the same config, mesh and engine.
            if (topologyForm == null || topologyForm.IsDisposed)
            {
                topologyForm = new DeskTopologyForm(config, flowMesh, flowEngine);
            }
            topologyForm.Show();
            topologyForm.BringToFront();
            // Setting the state to Normal restores a minimized window, which Show and BringToFront
            // alone would leave minimized.
            topologyForm.WindowState = FormWindowState.Normal;
        }

        private void Exit()
        {
            // The engine is disposed before the mesh it was built on. The tray icon is disposed
            // before Application.Exit so it does not stay in the notification area.
            if (flowEngine != null) flowEngine.Dispose();
            if (flowMesh != null) flowMesh.Dispose();
            if (notifyIcon != null) notifyIcon.Dispose();
            Application.Exit();
        }

        private Icon CreateTrayIcon()
        {
            // Try loading embedded app.ico
            try
            {
                // A missing resource gives a null stream, and any exception while loading falls
                // through to the drawn icon.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FennoNix.app.ico"))
                {
                    if (stream != null) return new Icon(stream);
                }
            }
            catch { }

            // Fallback: draw the icon programmatically
            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                // Draw gradient filled circle
                using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(2, 2, 28, 28), Color.FromArgb(0, 240, 255), Color.FromArgb(168, 85, 247), 45f))
                {
                    g.FillEllipse(brush, 4, 4, 24, 24);
                }

                // Draw white ring in center
                using (Pen pen = new Pen(Color.White, 2f))
                {
                    g.DrawEllipse(pen, 9, 9, 14, 14);
                }

                // The icon is made from the bitmap's handle before the using blocks dispose the
                // bitmap and the graphics.
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }

    static class Program
    {
        private static System.Threading.Mutex singleInstanceMutex;

        [STAThread]
        static void Main()
        {
            // Prevent multiple instances
            bool createdNew;
            // The Global prefix makes the mutex visible across user sessions on the machine.
            // Keeping it in a static field holds it for the whole run.
            singleInstanceMutex = new System.Threading.Mutex(true, "Global\\FennoNix_SingleInstance_Mutex", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("CK Flow is already running in your system tray!", "CK Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.EnableVisualStyles();
            // This call must come before any window is created, which is why it precedes the EULA
            // form.
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Show EULA check on startup
            if (!EulaForm.CheckAndPromptEula())
            {
                // If user declines EULA, exit
                return;
            }

            // Run blocks until Application.Exit is called from Exit.
            Application.Run(new FennoNixContext());
        }
    }
}
