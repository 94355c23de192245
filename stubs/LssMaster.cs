// Small working replacement for the maker's CANopen LSS master (layer setting services), which
// can't be had here: it runs the LSS exchange with the remotes through ZygoCanBridge, master to
// remotes on CAN id 0x7E5 and remotes to master on 0x7E4, the first data byte the command specifier.
using System;
using System.Collections.Concurrent;
using Zygo.Metrology.Can.DS301;
using Zygo.Metrology.Can.ZygoCan.Bridge;

namespace Zygo.Metrology.Can.Lss
{
    public enum LssMode : byte
    {
        Operation = 0
    }

    public class LssCommandNotAcknowledgedException : Exception
    {
        public LssCommandNotAcknowledgedException(string message) : base(message)
        {
        }
    }

    public class LssMaster
    {
        private const int MasterToRemotes = 0x7E5;
        private const int RemotesToMaster = 0x7E4;
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMilliseconds(200);

        public static readonly LssMaster Instance = new LssMaster();

        private readonly BlockingCollection<CanFrame> answers = new BlockingCollection<CanFrame>();

        public bool IsServiceActive { get; private set; }

        /// <summary>Starts receiving the remotes' LSS answers from the bridge; harmless while active.</summary>
        public void StartService()
        {
            if (!IsServiceActive)
            {
                ZygoCanBridge.Instance.FrameReceived += OnFrameReceived;
                IsServiceActive = true;
            }
        }

        public void ShutdownService()
        {
            ZygoCanBridge.Instance.FrameReceived -= OnFrameReceived;
            IsServiceActive = false;
        }

        /// <summary>
        /// Sends the identity fields that the features include; the one remote that matches them all
        /// enters configuration mode and answers.
        /// </summary>
        public void SwitchModeSelective(IdentityObject identity)
        {
            for (int subIndex = 1; subIndex <= 4; subIndex++)
            {
                if ((identity.Features & (IdentityObjectFeatures)(1 << (subIndex - 1))) != 0)
                {
                    Send((byte)(0x3F + subIndex), BitConverter.GetBytes(identity[subIndex]));
                }
            }
            Answer(0x44);
        }

        public void ConfigureNodeId(byte nodeId)
        {
            Confirm(0x11, nodeId);
        }

        public void StoreConfiguration()
        {
            Confirm(0x17, 0);
        }

        public void SwitchModeGlobal(LssMode mode)
        {
            Send(0x04, (byte)mode);
        }

        private void OnFrameReceived(CanFrame frame)
        {
            if (frame.Id == RemotesToMaster)
            {
                answers.Add(frame);
            }
        }

        /// <summary>Sends an 8-byte LSS frame, dropping answers left from earlier commands.</summary>
        private void Send(byte specifier, params byte[] values)
        {
            CanFrame stale;
            while (answers.TryTake(out stale))
            {
            }
            byte[] data = new byte[8];
            data[0] = specifier;
            values.CopyTo(data, 1);
            ZygoCanBridge.Instance.Send(new CanFrame(MasterToRemotes, data));
        }

        private CanFrame Answer(byte specifier)
        {
            CanFrame answer;
            if (!answers.TryTake(out answer, AnswerTimeout) || answer.Data[0] != specifier)
            {
                throw new LssCommandNotAcknowledgedException("LSS command 0x" + specifier.ToString("X2") + " not acknowledged.");
            }
            return answer;
        }

        /// <summary>Sends a command whose answer carries an error code, 0 for success.</summary>
        private void Confirm(byte specifier, byte value)
        {
            Send(specifier, value);
            byte errorCode = Answer(specifier).Data[1];
            if (errorCode != 0)
            {
                throw new LssCommandNotAcknowledgedException("LSS command 0x" + specifier.ToString("X2") + " failed, error code " + errorCode + ".");
            }
        }
    }
}
