// Small working replacement for the maker's CAN-to-Ethernet bridge library, which can't be had
// here: it finds the bridges, connects to one and carries CAN frames through it. The bridges and
// their remotes are the stand-in devices of StandInCanNetwork.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using Zygo.Metrology.Can.DS301;

namespace Zygo.Metrology.Can.ZygoCan.Bridge
{
    public class ZygoCanBridge
    {
        /// <summary>The environment variable that names the stand-in network file.</summary>
        public const string NetworkSetting = "CAN_NETWORK_FILE";

        public static readonly ZygoCanBridge Instance = new ZygoCanBridge();

        private StandInBridge connectedBridge;

        /// <summary>Raised for each frame that reaches the program from the connected bridge.</summary>
        public event Action<CanFrame> FrameReceived;

        public bool IsConnected
        {
            get { return connectedBridge != null; }
        }

        /// <summary>Loads the network that the setting names; with no setting there are no bridges.</summary>
        public void Initialize()
        {
            connectedBridge = null;
            string path = Environment.GetEnvironmentVariable(NetworkSetting);
            StandInBridge.Network = string.IsNullOrEmpty(path) ? new List<StandInBridge>() : StandInBridge.Load(path);
        }

        public BridgeAddressCollection EnumerateBridges()
        {
            BridgeAddressCollection addresses = new BridgeAddressCollection();
            foreach (StandInBridge bridge in StandInBridge.Network)
            {
                addresses.Add(bridge.Address);
            }
            return addresses;
        }

        /// <summary>Connects to the bridge at the address, replacing any earlier connection.</summary>
        /// <param name="flag">Kept as the library's callers pass it; the stand-in bridge has no use for it.</param>
        public void Connect(BridgeAddress address, bool flag)
        {
            connectedBridge = StandInBridge.Network.Find(bridge => bridge.Address.MacAddress.Equals(address.MacAddress));
            if (connectedBridge == null)
            {
                throw new ZygoCanOpenException("no bridge answers at " + address.IPAddress + ".");
            }
        }

        public void Disconnect()
        {
            connectedBridge = null;
        }

        /// <summary>Sends a frame on the CAN bus; while not connected it reaches no node.</summary>
        public void Send(CanFrame frame)
        {
            if (connectedBridge != null)
            {
                connectedBridge.Transmit(frame, answer => FrameReceived?.Invoke(answer));
            }
        }

        /// <summary>Sends the NMT command to the node, or to every node when nodeId is 0.</summary>
        public void SetNodeState(byte nodeId, NmtCommand command)
        {
            Send(new CanFrame(0, (byte)command, nodeId));
        }
    }

    /// <summary>A CAN frame: an 11-bit id and up to 8 data bytes.</summary>
    public class CanFrame
    {
        public CanFrame(int id, params byte[] data)
        {
            Id = id;
            Data = data;
        }

        public int Id { get; private set; }

        public byte[] Data { get; private set; }
    }

    public class BridgeAddressCollection : Collection<BridgeAddress>
    {
    }

    public class BridgeAddress
    {
        public BridgeAddress(IPAddress ipAddress, BridgeMacAddress macAddress)
        {
            IPAddress = ipAddress;
            MacAddress = macAddress;
        }

        public IPAddress IPAddress { get; private set; }

        public BridgeMacAddress MacAddress { get; private set; }
    }

    public class BridgeMacAddress
    {
        private readonly long value;

        private BridgeMacAddress(long value)
        {
            this.value = value;
        }

        /// <summary>Reads six hex bytes, as in 00:0C:6E:01:23:45 or 00-0C-6E-01-23-45.</summary>
        public static BridgeMacAddress Parse(string text)
        {
            return new BridgeMacAddress(Convert.ToInt64(text.Replace(":", "").Replace("-", ""), 16));
        }

        public override bool Equals(object obj)
        {
            BridgeMacAddress other = obj as BridgeMacAddress;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        /// <summary>The twelve hex digits of the address, in the numeric format given ("X" or "x").</summary>
        public string ToString(string format)
        {
            return value.ToString(format + "12");
        }
    }

    public class ZygoCanOpenException : Exception
    {
        public ZygoCanOpenException(string message) : base(message)
        {
        }
    }
}
