/*
 * Checks that bad licence keys are refused with a readable reason and that the free tier stays.
 * The checks go both through LicenseManager and through the Activate Key button of the desk
 * window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FennoNix.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void EmptyUnreadableAndForgedKeysAreRefusedWithTheReason_AndTheFreeTierStays()
        {
            TestEnvironment.Reset();
            byte[] forged = new byte[300];
            // The fixed seed gives the same 300 bytes on every run. Being longer than the 256-byte
            // signature, they reach the signature check rather than the length check.
            new Random(1).NextBytes(forged);

            Assert.Contains("enter a license key", LicenseManager.ValidateKey("").StatusMessage);
            Assert.Contains("could not be read", LicenseManager.ValidateKey("not a key!").StatusMessage);
            Assert.Contains("could not be read", LicenseManager.ValidateKey(Convert.ToBase64String(new byte[10])).StatusMessage);
            Assert.Contains("signature", LicenseManager.ValidateKey(Convert.ToBase64String(forged)).StatusMessage);

            // A forged key written straight to disk is still refused when it is read back, so the
            // free tier keeps its limit of one peer.
            LicenseManager.SaveLicense(Convert.ToBase64String(forged));
            LicenseInfo info = LicenseManager.GetCurrentLicense();
            Assert.Equal(new object[] { false, LicenseTier.Free, 1 }, new object[] { info.IsValid, info.Tier, info.MaxPeers });
            Assert.Contains("one other PC", info.StatusMessage);
        }

        [Fact]
        public void Window_ShowsTheFreeTier_AndActivateWithABadKeySavesNothing()
        {
            TestEnvironment.Reset();
            using (FennoNixUdpMesh mesh = new FennoNixUdpMesh())
            using (FennoNixEngine engine = new FennoNixEngine(mesh))
            using (DeskTopologyForm form = new DeskTopologyForm(Config.Load(), mesh, engine))
            {
                // Buttons click only on a shown window.
                form.Show();
                Assert.Contains(TestEnvironment.Find<Label>(form), label => label.Text.Contains("one other PC"));
                // The third text box of the window is the licence key field.
                TestEnvironment.Find<TextBox>(form)[2].Text = "made-up-key";
                Button activate = TestEnvironment.Find<Button>(form).Find(button => button.Text == "Activate Key");
                // Answer presses OK on the message box the click opens, so the test is not held up
                // by a modal window.
                TestEnvironment.Answer("OK", () => { activate.PerformClick(); return 0; });
                Assert.False(File.Exists(Path.Combine(Config.Folder, "license.key")));
            }
        }
    }
}
