/*
 * Drives the configurator's MainForm through its controls, using the network and calibration files
 * that three environment variables name, then checks the status text, the buttons and each
 * remote's node id and NMT state. The constructor points the variables at the sample files before
 * any form is built, and xUnit creates a new instance for each test, so a variable a test changes
 * is reset for the next one. Configure opens the form on first use, so later calls in the same
 * test reuse it; Dispose closes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _6450_0118_Configurator;
using Xunit;
using Zygo.Metrology.Can.Lss;
using Zygo.Metrology.Can.ZygoCan.Bridge;

namespace Tests
{
    /// <summary>The configurator's window, run with the sample network and calibration files.</summary>
    public class ConfiguratorTests : IDisposable
    {
        /// <summary>
        /// Identity sub-index 4 of the remote whose node id a valid entry is expected to change;
        /// the other remote on the first bridge must keep its own.
        /// </summary>
        private const uint Serial = 7612045;
        private MainForm form;

        public ConfiguratorTests()
        {
            SetFiles("sample-network.txt", "sample-mpx.cal", "sample-mp8.cal");
        }

        public void Dispose()
        {
            if (form != null)
            {
                form.Close();
            }
        }

        private static void SetFiles(string network, string mpx, string mp8)
        {
            string[] settings = { ZygoCanBridge.NetworkSetting, "MPX_CAL_FILE", "MP8_CAL_FILE" };
            string[] files = { network, mpx, mp8 };
            for (int i = 0; i < settings.Length; i++)
            {
                // A null file name clears the variable, so CalFile.ReadMacAddress returns null for
                // that setting; other names are made absolute against the base directory, so the
                // files must sit in the test output folder.
                Environment.SetEnvironmentVariable(settings[i], files[i] == null ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, files[i]));
            }
        }

        private void Open()
        {
            form = new MainForm();
            form.Show();
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches only the form's direct children by Name; a missing name gives null, and the
            // caller's next member access throws.
            return (T)form.Controls[name];
        }

        private string Configure(string serial)
        {
            if (form == null)
            {
                Open();
            }
            Find<TextBox>("txtSerialNumber").Text = serial;
            // PerformClick does nothing unless the button can be selected, so after a successful
            // configuration disables btnConfigure, further calls leave the status unchanged.
            Find<Button>("btnConfigure").PerformClick();
            return Find<TextBox>("txtStatus").Text;
        }

        private static StandInRemote Remote(uint serial)
        {
            // Single throws unless exactly one remote on the first bridge has this serial number.
            return StandInBridge.Network[0].Remotes.Single(remote => remote.Identity[4] == serial);
        }

        [Fact]
        public void StartOpensTheWindowReadyToConfigure()
        {
            Open();
            Assert.True(Find<Button>("btnConfigure").Enabled);
            Assert.Equal("Canc&el", Find<Button>("btnCancel").Text);

            // An unreadable network file stops the start; Program shows the error.
            Environment.SetEnvironmentVariable(ZygoCanBridge.NetworkSetting, "missing-network.txt");
            // The variable now names a relative path with no file behind it, so the constructor's
            // network load throws before any window exists.
            Assert.Throws<FileNotFoundException>(() => new MainForm());
        }

        [Theory]
        [InlineData(true, 0x49)]
        [InlineData(false, 0x48)]
        public void ConfigureStoresTheNodeIdInTheRemoteWithTheSerialNumber(bool secondary, byte nodeId)
        {
            Open();
            Find<CheckBox>("chkSecondaryWand").Checked = secondary;
            // Recorded before configuring so the test can show that only the remote with Serial
            // was given a new node id.
            StandInRemote other = StandInBridge.Network[0].Remotes.Single(remote => remote.Identity[4] != Serial);
            byte otherNodeId = other.NodeId;

            string status = Configure("AB1223045");

            Assert.EndsWith("Configuration complete." + Environment.NewLine, status);
            Assert.Equal(nodeId, Remote(Serial).NodeId);
            Assert.Equal(RemoteState.Operational, Remote(Serial).State);
            Assert.Equal(otherNodeId, other.NodeId);
            Assert.Equal(RemoteState.Operational, other.State);
            Assert.False(Find<Button>("btnConfigure").Enabled);
            Assert.Equal("&Exit", Find<Button>("btnCancel").Text);
        }

        [Fact]
        public void EmptySerialNumberIsRejectedThenAValidOneConfigures()
        {
            Assert.EndsWith("Error, zygo serial number format is invalid.", Configure(""));
            // A rejected entry must leave the remote's starting node id and its Operational state
            // untouched.
            Assert.Equal(0x7F, Remote(Serial).NodeId);
            Assert.Equal(RemoteState.Operational, Remote(Serial).State);

            Assert.EndsWith("Configuration complete." + Environment.NewLine, Configure("AB1223045"));
            Assert.Equal(0x49, Remote(Serial).NodeId);
        }

        [Fact]
        public void SerialNumbersOfTheWrongFormAreRejected()
        {
            foreach (string serial in new[] { "1B1223045", "AB1253045", "AB12230", "AB12230  " })
            {
                Assert.EndsWith("Error, zygo serial number format is invalid.", Configure(serial));
            }
        }

        [Fact]
        public void SerialNumberThatNoRemoteHasIsNotAcknowledged()
        {
            // When no remote matches all four identity fields, none answers 0x44, so LssMaster's
            // 200 ms wait ends in LssCommandNotAcknowledgedException.
            Assert.EndsWith("Error, switch mode selective command not acknowledged.", Configure("AB1223099"));
            Assert.Equal(0x7F, Remote(Serial).NodeId);
        }

        [Fact]
        public void CancelShutsDownAndCloses()
        {
            Configure("");
            // Even a rejected entry leaves the LSS service running, so Cancel has something to
            // shut down.
            Assert.True(LssMaster.Instance.IsServiceActive);

            Find<Button>("btnCancel").PerformClick();

            Assert.False(LssMaster.Instance.IsServiceActive);
            Assert.False(ZygoCanBridge.Instance.IsConnected);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void CalibrationMacThatNoBridgeHasIsNotFound()
        {
            string calFile = Path.GetTempFileName();
            File.WriteAllText(calFile, "BridgeMacAddress = 00:0C:6E:99:99:99\n");
            try
            {
                Environment.SetEnvironmentVariable("MPX_CAL_FILE", calFile);
                Assert.Equal("Bridge not found on local network.", Configure("AB1223045"));
            }
            finally
            {
                // The variable still names the deleted file afterwards; the next test's
                // constructor resets it.
                File.Delete(calFile);
            }
        }

        [Fact]
        public void Mp8CalibrationFileIsTheFallback()
        {
            // With MPX_CAL_FILE unset, the bridge address has to come from the MP8 file.
            SetFiles("sample-network.txt", null, "sample-mp8.cal");
            Assert.StartsWith("Connected to bridge - IP: 127.0.0.1 MAC: 000C6E012345", Configure(""));

            // With neither calibration file set, no bridge address can be found.
            SetFiles("sample-network.txt", null, null);
            Assert.Equal("Error, unable to determine bridge address from MetroPro configuration." + Environment.NewLine, Configure(""));
        }
    }
}
