/*
 * Groups four unsigned 32-bit values into one mutable value type.
 */
using System.Windows.Controls;
using System.Security.Cryptography;

namespace ZalsaTix {
    internal struct ABCDStruct {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
