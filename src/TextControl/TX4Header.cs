using System;
using System.Runtime.InteropServices;

namespace TextControl
{
    /// <summary>
    /// Header at the start of a TX4 file; all values are 16-bit words, the margins in twips.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tagFHEAD
    {
        public ushort wID;
        public ushort wSize;
        public ushort wPSize;
        public ushort left;
        public ushort top;
        public ushort right;
        public ushort bottom;
        public ushort wDevFlags;
    }

    /// <summary>
    /// Second header of the extended TX4 format; wExtraSize bytes follow it before the text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tagFHEAD1
    {
        public ushort wSize;
        public ushort wExtraSize;
    }
}
