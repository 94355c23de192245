/*
 * Sets a CAN remote's node ID through LSS from a Windows form. Configure reads the bridge MAC from
 * the MetroPro calibration files and connects through the shared ZygoCanBridge instance. It then
 * starts the LSS master, selects the remote by vendor, product code and the typed serial number,
 * assigns node 0x48 or 0x49, stores it and restarts the network. The bridge and the LSS master are
 * singletons that every method here uses. Shutdown, run by Cancel and by closing, stops whichever
 * of them is still active.
 */
using System;
using System.Windows.Forms;

using TestApps.MetroPro;
using Zygo.Metrology.Can.DS301;
using Zygo.Metrology.Can.Lss;
using Zygo.Metrology.Can.ZygoCan.Bridge;

namespace _6450_0118_Configurator
{
    public class MainForm : Form
    {
        /// <summary>
        /// Matched with RemoteProductCode against the remote's identity during selective switching;
        /// the serial number comes from the text box.
        /// </summary>
        private const int ZygoVendorId = 0x6F67795A;
        private const int RemoteProductCode = 0x26721959;
        /// <summary>
        /// Assigned when Secondary is unchecked; the checkbox starts checked, so 0x49 is the
        /// default.
        /// </summary>
        private const byte PrimaryRemoteNodeId = 0x48;
        private const byte SecondaryRemoteNodeId = 0x49;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtSerialNumber;
        private System.Windows.Forms.Button btnConfigure;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.CheckBox chkSecondaryWand;
        /// <summary>
        /// Set only after every step of a Configure run succeeds, and nothing in this form clears
        /// it, so Configure stays disabled afterwards.
        /// </summary>
        private bool configurationCompleted;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txtSerialNumber = new System.Windows.Forms.TextBox();
            this.btnConfigure = new System.Windows.Forms.Button();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.chkSecondaryWand = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(248, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "1. Record serial number of remote to configure.";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(248, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "2. Attach to designated port.";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(24, 52);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(248, 23);
            this.label3.TabIndex = 2;
            this.label3.Text = "3. Make sure power is applied to instrument.";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(32, 128);
            this.label4.Name = "label4";
            this.label4.TabIndex = 4;
            this.label4.Text = "Serial &Number";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtSerialNumber
            // 
            this.txtSerialNumber.Location = new System.Drawing.Point(32, 152);
            this.txtSerialNumber.Name = "txtSerialNumber";
            this.txtSerialNumber.Size = new System.Drawing.Size(160, 20);
            this.txtSerialNumber.TabIndex = 5;
            this.txtSerialNumber.Text = "";
            // 
            // btnConfigure
            // 
            this.btnConfigure.Location = new System.Drawing.Point(32, 192);
            this.btnConfigure.Name = "btnConfigure";
            this.btnConfigure.TabIndex = 6;
            this.btnConfigure.Text = "&Configure";
            this.btnConfigure.Click += new System.EventHandler(this.btnConfigure_Click);
            // 
            // txtStatus
            // 
            this.txtStatus.Location = new System.Drawing.Point(280, 104);
            this.txtStatus.Multiline = true;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtStatus.Size = new System.Drawing.Size(248, 112);
            this.txtStatus.TabIndex = 7;
            this.txtStatus.Text = "";
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(280, 80);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.TabIndex = 8;
            this.lblStatus.Text = "Status";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(456, 40);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "C&ancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // chkSecondaryWand
            // 
            this.chkSecondaryWand.Checked = true;
            this.chkSecondaryWand.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSecondaryWand.Location = new System.Drawing.Point(32, 96);
            this.chkSecondaryWand.Name = "chkSecondaryWand";
            this.chkSecondaryWand.TabIndex = 10;
            this.chkSecondaryWand.Text = "Secondary";
            // 
            // frmConfigurator
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(546, 232);
            this.Controls.Add(this.chkSecondaryWand);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.btnConfigure);
            this.Controls.Add(this.txtSerialNumber);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConfigurator";
            this.Text = "6450-0118 Configurator";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmConfigurator_Closing);
            this.ResumeLayout(false);
        }

        public MainForm()
        {
            InitializeComponent();
            // Initialized before any click, since Connect, Configure and Shutdown all use this
            // same instance; an exception here escapes the constructor.
            ZygoCanBridge.Instance.Initialize();
            UpdateEnabledControls();
        }

        private void btnConfigure_Click(object sender, EventArgs e)
        {
            txtStatus.Clear();
            // The MPX calibration file is tried first, and the MP8 one only when the first yields
            // no address.
            BridgeMacAddress address = MpxSystemInfo.ParseCalFileMacAddress();
            if (address == null)
            {
                address = Mp8SystemInfo.ParseCalFileMacAddress();
            }
            if (address == null)
            {
                txtStatus.AppendText("Error, unable to determine bridge address from MetroPro configuration." + Environment.NewLine);
                return;
            }
            // Connect writes its own messages instead of throwing, so success is read back from
            // the bridge state.
            Connect(address);

            // When the bridge connection fails, Connect has reported why and no step below runs.
            if (ZygoCanBridge.Instance.IsConnected)
            {
                txtStatus.AppendText("LSS service starting..." + Environment.NewLine);
                LssMaster.Instance.StartService();
            }
            else
            {
                return;
            }

            // Only these three identity fields are flagged for the selective match.
            const IdentityObjectFeatures features = IdentityObjectFeatures.SerialNumber | IdentityObjectFeatures.ProductCode | IdentityObjectFeatures.VendorId;

            // Serial number entered by user
            if (!ValidateZygoSerialNumber(txtSerialNumber.Text))
            {
                // Returning here leaves the LSS service started and the bridge connected; Shutdown
                // stops them when Cancel is pressed or the form closes.
                txtStatus.AppendText("Error, zygo serial number format is invalid.");
                return;
            }
            uint serialNum = ParseZygoSerialNumber(txtSerialNumber.Text);

            IdentityObject identityObject = new IdentityObject(features, ZygoVendorId, RemoteProductCode, 0, serialNum);
            
            txtStatus.AppendText("CAN set state all nodes (pre-operational)." + Environment.NewLine);
            // Node 0 addresses every node in a CANopen NMT command, so the whole network goes
            // pre-operational before LSS configuration starts.
            ZygoCanBridge.Instance.SetNodeState(0, NmtCommand.EnterPreOperational);

            try
            {
                txtStatus.AppendText("LSS switch mode selective command executing." + Environment.NewLine);
                // Only a device whose flagged identity fields match enters configuration mode, so
                // a wrong serial typically ends in the not-acknowledged branch.
                LssMaster.Instance.SwitchModeSelective(identityObject);
            }
            catch (LssCommandNotAcknowledgedException)
            {
                txtStatus.AppendText("Error, switch mode selective command not acknowledged.");
                return;
            }

            byte nodeId = PrimaryRemoteNodeId;
            if (chkSecondaryWand.Checked)
                nodeId = SecondaryRemoteNodeId;

            txtStatus.AppendText("LSS set node id, (" + nodeId.ToString("X") + ")" + Environment.NewLine);
            // Applies to the device selected above; the status line shows 0x49 as "49".
            LssMaster.Instance.ConfigureNodeId(nodeId);

            txtStatus.AppendText("LSS store configuration." + Environment.NewLine);
            // Makes the device keep the new ID in non-volatile memory, so it outlasts a power
            // cycle.
            LssMaster.Instance.StoreConfiguration();

            txtStatus.AppendText("LSS switch mode global (operational)." + Environment.NewLine);
            LssMaster.Instance.SwitchModeGlobal(LssMode.Operation);

            txtStatus.AppendText("LSS service terminating..." + Environment.NewLine);
            LssMaster.Instance.ShutdownService();

            txtStatus.AppendText("CAN set state all nodes (operational)." + Environment.NewLine);
            // Node 0 again, so every node is started once the LSS service is down.
            ZygoCanBridge.Instance.SetNodeState(0, NmtCommand.StartRemoteNode);

            txtStatus.AppendText("Configuration complete." + Environment.NewLine);
            configurationCompleted = true;
            UpdateEnabledControls();
        }

        /// <summary>
        /// Accepts two letters, then a two-digit year, a two-digit week of at most 52 and a
        /// three-digit incremental. Characters past the ninth are not examined. Year and
        /// incremental are parsed only so that a FormatException rejects the serial.
        /// </summary>
        private bool ValidateZygoSerialNumber(string serial)
        {
            if (serial.Length == 0)
            {
                return false;
            }

            if (serial == null)
            {
                return false;
            }

            string trimmedSerial = serial.Trim();
            if (trimmedSerial.Length < 2)
            {
                return false;
            }

            if (! Char.IsLetter(trimmedSerial, 0) || ! Char.IsLetter(trimmedSerial, 1))
            {
                return false;
            }

            // The length check uses the trimmed text, as the parse does; the digit fields below are
            // read from the untrimmed text, so leading spaces shift them and the serial is rejected.
            if (trimmedSerial.Length < 9)
            {
                return false;
            }

            uint week = UInt32.MaxValue;
            try
            {
                uint.Parse(serial.Substring(2, 2)); // Year
                week = uint.Parse(serial.Substring(4, 2));
                uint.Parse(serial.Substring(6, 3)); // Incremental
            }
            catch (FormatException)
            {
                return false;
            }

            // Week 00 passes; only values above 52 are rejected.
            if (week > 52)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Packs the serial into one uint: the letter pair as a base-26 index times 5,300,000, plus
        /// week times 100,000, year times 1,000 and the incremental. With week at most 52 the lower
        /// fields stay below 5,300,000, so validated field values map to distinct numbers.
        /// </summary>
        private uint ParseZygoSerialNumber(string serial)
        {
            if (serial.Length == 0)
            {
                throw new ArgumentException("Serial number cannot be the empty string.");
            }

            if (serial == null)
            {
                throw new ArgumentNullException("serial", "Serial number cannot be a null reference.");
            }

            serial = serial.Trim();
            string letters = serial.Substring(0, 2).ToUpper();
            // Letters are upper-cased first, so 'a' and 'A' both count as 0.
            uint number = (uint)((letters[0] - 'A') * 26);
            number += (uint) (letters[1] - 'A');
            number *= 5300000;

            uint year = uint.Parse(serial.Substring(2, 2));
            uint week = uint.Parse(serial.Substring(4, 2));
            uint incremental = uint.Parse(serial.Substring(6, 3));

            // Example: AB2312045 gives (0*26+1)*5300000 = 5300000, plus 23000 for year 23, 1200000
            // for week 12 and 45, for 6523045.
            number += (year * 1000) + (week * 100000) + incremental;
            return number;
        }

        /// <summary>
        /// Runs from Cancel and again from the Closing event that Close raises. Each stop is
        /// guarded by a state check, so the second run skips what the first already stopped.
        /// Exceptions are discarded so a failure here does not block closing.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                if (LssMaster.Instance.IsServiceActive)
                {
                    LssMaster.Instance.ShutdownService();
                }

                if (ZygoCanBridge.Instance.IsConnected)
                {
                    ZygoCanBridge.Instance.Disconnect();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scans the network and connects to the first bridge whose MAC equals the given address.
        /// Finding no bridges, finding no match, or getting a ZygoCanOpenException while connecting
        /// each writes a message and returns without throwing.
        /// </summary>
        public void Connect(BridgeMacAddress address)
        {
            ZygoCanBridge zygoCanBridge = ZygoCanBridge.Instance;
            BridgeAddressCollection bridges = zygoCanBridge.EnumerateBridges();
            if (bridges.Count == 0)
            {
                txtStatus.AppendText("Error scanning for bridges, none found.");
                return;
            }

            BridgeAddress selectedAddress = null;
            foreach (BridgeAddress bridgeAddress in bridges)
            {
                if (bridgeAddress.MacAddress.Equals(address))
                {
                    selectedAddress = bridgeAddress;
                    break;
                }
            }

            if (selectedAddress == null)
            {
                txtStatus.AppendText("Bridge not found on local network.");
                return;
            }

            try
            {
                zygoCanBridge.Connect(selectedAddress, false);
            }
            catch (ZygoCanOpenException ex)
            {
                txtStatus.AppendText("Error connecting to bridge, " + ex.Message);
                return;
            }

            // The MAC is formatted in hex.
            txtStatus.AppendText("Connected to bridge - IP: " + selectedAddress.IPAddress + " MAC: " + selectedAddress.MacAddress.ToString("X") + "\r\n");
        }

        /// <summary>
        /// Before a completed run, Configure is enabled and the second button reads Cancel; after
        /// one, Configure is disabled and the button reads Exit.
        /// </summary>
        private void UpdateEnabledControls()
        {
            if (!configurationCompleted)
            {
                btnConfigure.Enabled = true;
                btnCancel.Text = "Canc&el";
            }
            else
            {
                btnConfigure.Enabled = false;
                btnCancel.Text = "&Exit";
            }
        }

        /// <summary>
        /// Closing from the window frame also runs Shutdown, not only the Cancel button.
        /// </summary>
        private void frmConfigurator_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Shutdown();
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            Shutdown();
            Close();
        }
    }
}
