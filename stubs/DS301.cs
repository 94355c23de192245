// Small working replacement for the CANopen (CiA 301) types of the maker's CAN library, which
// can't be had here: only the members that the configurator and the LSS master use.
using System;

namespace Zygo.Metrology.Can.DS301
{
    /// <summary>NMT command specifiers, the first data byte of an NMT frame (CAN id 0).</summary>
    public enum NmtCommand : byte
    {
        StartRemoteNode = 0x01,
        EnterPreOperational = 0x80
    }

    /// <summary>The fields of the identity object (1018h) in use, one bit per sub-index 1 to 4.</summary>
    [Flags]
    public enum IdentityObjectFeatures
    {
        VendorId = 1,
        ProductCode = 2,
        RevisionNumber = 4,
        SerialNumber = 8
    }

    /// <summary>A device's identity object (1018h).</summary>
    public class IdentityObject
    {
        private readonly uint[] fields;

        public IdentityObject(IdentityObjectFeatures features, uint vendorId, uint productCode, uint revisionNumber, uint serialNumber)
        {
            Features = features;
            fields = new uint[] { vendorId, productCode, revisionNumber, serialNumber };
        }

        public IdentityObjectFeatures Features { get; private set; }

        /// <summary>The field at sub-index 1 (vendor id) to 4 (serial number).</summary>
        public uint this[int subIndex]
        {
            get { return fields[subIndex - 1]; }
        }
    }
}
