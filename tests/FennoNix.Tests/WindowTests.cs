/*
 * Builds DeskTopologyForm and the tray context on a real mesh and engine. It checks the cards they
 * show, the order and settings they save, and what they send to other PCs. Controls are found by
 * type and caption through TestEnvironment, so these tests depend on the window's control order
 * and button texts. Buttons are clicked with PerformClick on a shown window, and message boxes are
 * answered with TestEnvironment.Answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace FennoNix.Tests
{
    public class WindowTests : IDisposable
    {
        private readonly FennoNixUdpMesh mesh = new FennoNixUdpMesh();
        private readonly FennoNixEngine engine;

        public WindowTests()
        {
            mesh.Start("TEST-ROOM", "code");
            engine = new FennoNixEngine(mesh);
        }

        public void Dispose()
        {
            engine.Dispose();
            mesh.Dispose();
        }

        private static List<string> Texts(Control form)
        {
            // Keeps label texts in the order Find returns them, so a card's name and its
            // resolution can be checked as neighbours.
            return TestEnvironment.Find<Label>(form).ConvertAll(label => label.Text);
        }

        [Fact]
        public void Cards_ShowThisPcThePeersWithTheirResolutionAndSavedNames_OrTheWaitingCard()
        {
            TestEnvironment.Reset();
            using (DeskTopologyForm alone = new DeskTopologyForm(Config.Load(), mesh, engine))
            {
                // With no peers and no saved names, only the waiting card is shown.
                Assert.Contains("➕ Connect Secondary PC", Texts(alone));
            }

            TestEnvironment.Reset("SAVED-PC");
            using (FakePeer peer = new FakePeer("TEST-PEER", "127.0.0.2"))
            {
                peer.Join(mesh);
                using (DeskTopologyForm form = new DeskTopologyForm(Config.Load(), mesh, engine))
                {
                    string cards = string.Join("|", Texts(form));
                    // A PC known only from the saved order shows 1920x1080.
                    Assert.Contains("💻 SAVED-PC|Resolution: 1920x1080", cards);
                    // This PC's card puts a marker line above the machine name and shows the
                    // primary screen's size.
                    Assert.Contains("[THIS PC]\n" + Environment.MachineName + "|Resolution: " + Screen.PrimaryScreen.Bounds.Width + "x", cards);
                    Assert.Contains("💻 TEST-PEER|Resolution: 800x600", cards);
                    Assert.DoesNotContain("➕ Connect Secondary PC", cards);
                }
            }
        }

        [Fact]
        public void MoveRight_SavesTheOrderAtOnce_DisposesTheOldCards_AndTheEngineSharesIt()
        {
            TestEnvironment.Reset("SAVED-PC");
            using (FakePeer listener = new FakePeer("LISTENER", "127.255.255.255"))
            using (DeskTopologyForm form = new DeskTopologyForm(Config.Load(), mesh, engine))
            {
                // Buttons click only on a shown window.
                form.Show();
                // Showing the window broadcasts the order at once, with this PC, missing from the
                // saved order, added at its end.
                Assert.Equal("SAVED-PC," + Environment.MachineName, Encoding.UTF8.GetString(listener.Receive(FlowPacketType.TopologySync)));
                Button right = TestEnvironment.Find<Button>(form).Find(button => button.Text == "Right ▶");
                // The first Right button belongs to the first card, SAVED-PC, so the order becomes
                // this PC then SAVED-PC.
                right.PerformClick();
                // The cards are rebuilt, so the button that was clicked is disposed.
                Assert.True(right.IsDisposed);
                Assert.Equal(Environment.MachineName + ",SAVED-PC", Config.Load().TopologyOrder);
                // The new order is broadcast as well as saved, so the engine and the other PCs
                // share it.
                Assert.Equal(Environment.MachineName + ",SAVED-PC", Encoding.UTF8.GetString(listener.Receive(FlowPacketType.TopologySync)));
            }
        }

        [Fact]
        public void SaveAndApply_SavesTheSettings_AndTheMeshMovesToTheNewRoom()
        {
            TestEnvironment.Reset();
            engine.Start();
            using (DeskTopologyForm form = new DeskTopologyForm(Config.Load(), mesh, engine))
            {
                // Buttons click only on a shown window.
                form.Show();
                List<TextBox> boxes = TestEnvironment.Find<TextBox>(form);
                // The spaces around the room name are trimmed before saving.
                boxes[0].Text = " ROOM-2 ";
                boxes[1].Text = "key-2";
                // Index 2 is saved as edge sensitivity 2.
                TestEnvironment.Find<ComboBox>(form)[0].SelectedIndex = 2;
                Button apply = TestEnvironment.Find<Button>(form).Find(button => button.Text == "✓ Save & Apply Settings");
                TestEnvironment.Answer("OK", () => { apply.PerformClick(); return 0; });
            }

            Config saved = Config.Load();
            Assert.Equal(new object[] { "ROOM-2", "key-2", 2 }, new object[] { saved.RoomId, saved.AccessCode, saved.EdgeSensitivity });
            using (FakePeer oldRoom = new FakePeer("OLD-ROOM", "127.0.0.3"))
            using (FakePeer peer = new FakePeer("TEST-PEER", "127.0.0.2", "ROOM-2", "key-2"))
            {
                // The old room's heartbeat is ignored, showing that the mesh has moved to ROOM-2.
                oldRoom.Send(FlowPacketType.Heartbeat, FennoNixUdpMesh.Payload(800, 600));
                peer.Join(mesh);
                Assert.Equal(new[] { "TEST-PEER" }, new List<string>(mesh.GetPeers().Keys));
            }
        }

        [Fact]
        public void TrayMenu_OpensOneWindow_TogglesLockAndAutoStart_AndExits()
        {
            TestEnvironment.Reset();
            FennoNixContext context = new FennoNixContext();
            // The tray menu is private, so the test reads the contextMenu field by reflection.
            ContextMenuStrip menu = (ContextMenuStrip)typeof(FennoNixContext).GetField("contextMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
            Func<string, ToolStripMenuItem> item = text => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.Contains(text));

            item("Open Desk Topology").PerformClick();
            item("Open Desk Topology").PerformClick();
            // A second Open click opens no second window.
            Assert.Single(Application.OpenForms.OfType<DeskTopologyForm>());

            item("Lock Mouse").PerformClick();
            // The lock's check mark updates only after the lock changes, so the test waits for it.
            Assert.True(TestEnvironment.WaitFor(() => item("Lock Mouse").Checked));

            item("Start with Windows").PerformClick();
            Assert.True(item("Start with Windows").Checked);
            // The tray toggle saves AutoStart straight to the Config file.
            Assert.True(Config.Load().AutoStart);
            item("Start with Windows").PerformClick();
            Assert.False(Config.Load().AutoStart);

            item("Exit").PerformClick();
            // Exit closes every open window.
            Assert.True(TestEnvironment.WaitFor(() => Application.OpenForms.Count == 0));
        }
    }
}
