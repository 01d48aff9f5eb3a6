/*
 * Checks that Config saves and loads its settings and keeps the Windows Run entry in step with
 * AutoStart. It also checks that Load falls back to defaults on a broken file, and that only an
 * accepted EULA is remembered.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FennoNix.Tests
{
    public class SettingsTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void Save_RoundTripsTheSettings_AndTheRunEntryFollowsAutoStart()
        {
            // Reset returns a Config already set to room TEST-ROOM, key code, order PC-A,PC-B and
            // sensitivity 2.
            Config config = TestEnvironment.Reset("PC-A,PC-B", 2);
            config.AutoStart = true;
            config.Save();

            Config loaded = Config.Load();
            Assert.Equal(new object[] { "TEST-ROOM", "code", 2, "PC-A,PC-B", true }, new object[] { loaded.RoomId, loaded.AccessCode, loaded.EdgeSensitivity, loaded.TopologyOrder, loaded.AutoStart });
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", run.GetValue("FennoNix"));

            loaded.AutoStart = false;
            loaded.Save();
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("FennoNix"));
        }

        [Fact]
        public void Load_GivesDefaults_WhenTheFileIsUnreadable()
        {
            TestEnvironment.Reset();
            // An XML fragment cut off mid-element cannot be parsed, so Load returns all the
            // defaults instead of failing.
            File.WriteAllText(Path.Combine(Config.Folder, "config.xml"), "<Config><EdgeSensitivity>x");
            Config config = Config.Load();
            Assert.Equal(new object[] { "FennoNix-Desk", "", 1, "", false, false }, new object[] { config.RoomId, config.AccessCode, config.EdgeSensitivity, config.TopologyOrder, config.AutoStart, config.EulaAccepted });
        }

        [Fact]
        public void Eula_AcceptIsRemembered_DeclineIsNot()
        {
            TestEnvironment.Reset();
            // Answer presses the named button in the window the call opens and returns the call's
            // result.
            Assert.False(TestEnvironment.Answer("Decline", EulaForm.CheckAndPromptEula));
            Assert.False(Config.Load().EulaAccepted);

            Assert.True(TestEnvironment.Answer("I Accept", EulaForm.CheckAndPromptEula));
            Assert.True(Config.Load().EulaAccepted);
            // Accepted before: no window, so the Decline clicker finds nothing to decline.
            Assert.True(TestEnvironment.Answer("Decline", EulaForm.CheckAndPromptEula));
        }
    }
}
