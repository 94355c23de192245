// Stand-in devices, not the real hardware: the CAN-to-Ethernet bridges on the local network and
// the CANopen remotes on each bridge's CAN port, read from a plain text file (see
// sample-network.txt). A remote takes NMT commands and the LSS commands that assign and store its
// node id, and prints a line when its NMT state changes or it stores a node id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Zygo.Metrology.Can.DS301;

namespace Zygo.Metrology.Can.ZygoCan.Bridge
{
    public class StandInBridge
    {
        public StandInBridge(BridgeAddress address)
        {
            Address = address;
            Remotes = new List<StandInRemote>();
        }

        /// <summary>The bridges on the local network, as ZygoCanBridge.Initialize() last loaded them.</summary>
        public static List<StandInBridge> Network { get; set; } = new List<StandInBridge>();

        public BridgeAddress Address { get; private set; }

        public List<StandInRemote> Remotes { get; private set; }

        /// <summary>
        /// Reads lines "bridge IP MAC" and "remote vendor product revision serial node-id", each
        /// remote on the bridge above it; numbers are decimal or 0x hex, # starts a comment.
        /// </summary>
        public static List<StandInBridge> Load(string path)
        {
            List<StandInBridge> bridges = new List<StandInBridge>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "bridge")
                {
                    bridges.Add(new StandInBridge(new BridgeAddress(IPAddress.Parse(words[1]), BridgeMacAddress.Parse(words[2]))));
                }
                else if (words.Length == 6 && words[0] == "remote")
                {
                    IdentityObject identity = new IdentityObject(
                        IdentityObjectFeatures.VendorId | IdentityObjectFeatures.ProductCode | IdentityObjectFeatures.RevisionNumber | IdentityObjectFeatures.SerialNumber,
                        Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]));
                    bridges[bridges.Count - 1].Remotes.Add(new StandInRemote(identity, (byte)Number(words[5])));
                }
            }
            return bridges;
        }

        private static uint Number(string word)
        {
            return word.StartsWith("0x") ? Convert.ToUInt32(word, 16) : Convert.ToUInt32(word);
        }

        /// <summary>Puts the frame on the CAN bus; the remotes' answers go to reply.</summary>
        public void Transmit(CanFrame frame, Action<CanFrame> reply)
        {
            foreach (StandInRemote remote in Remotes)
            {
                remote.Receive(frame, reply);
            }
        }
    }

    public enum RemoteState
    {
        Operational,
        PreOperational
    }

    public class StandInRemote
    {
        private const int LssFromMaster = 0x7E5;
        private const int LssToMaster = 0x7E4;

        private bool configuring;
        private bool identityMismatch;
        private byte pendingNodeId;

        public StandInRemote(IdentityObject identity, byte nodeId)
        {
            Identity = identity;
            NodeId = nodeId;
        }

        public IdentityObject Identity { get; private set; }

        /// <summary>The stored node id.</summary>
        public byte NodeId { get; private set; }

        public RemoteState State { get; private set; }

        public void Receive(CanFrame frame, Action<CanFrame> reply)
        {
            if (frame.Id == 0 && (frame.Data[1] == 0 || frame.Data[1] == NodeId))
            {
                RemoteState state = frame.Data[0] == (byte)NmtCommand.StartRemoteNode ? RemoteState.Operational : RemoteState.PreOperational;
                if (state != State)
                {
                    State = state;
                    Console.WriteLine("Remote " + Identity[4] + ": " + state);
                }
            }
            else if (frame.Id == LssFromMaster)
            {
                ReceiveLss(frame.Data, reply);
            }
        }

        private void ReceiveLss(byte[] data, Action<CanFrame> reply)
        {
            byte specifier = data[0];
            if (specifier >= 0x40 && specifier <= 0x43)
            {
                // Switch mode selective: vendor id, product code, revision, serial number in turn.
                identityMismatch |= BitConverter.ToUInt32(data, 1) != Identity[specifier - 0x3F];
                if (specifier == 0x43)
                {
                    if (!identityMismatch)
                    {
                        configuring = true;
                        Answer(reply, 0x44);
                    }
                    identityMismatch = false;
                }
            }
            else if (specifier == 0x04)
            {
                configuring = data[1] != 0;
            }
            else if (configuring && specifier == 0x11)
            {
                pendingNodeId = data[1];
                Answer(reply, 0x11);
            }
            else if (configuring && specifier == 0x17)
            {
                NodeId = pendingNodeId;
                Console.WriteLine("Remote " + Identity[4] + ": stored node id 0x" + NodeId.ToString("X2"));
                Answer(reply, 0x17);
            }
        }

        /// <summary>An LSS answer with error code 0.</summary>
        private static void Answer(Action<CanFrame> reply, byte specifier)
        {
            reply(new CanFrame(LssToMaster, specifier, 0, 0, 0, 0, 0, 0, 0));
        }
    }
}
