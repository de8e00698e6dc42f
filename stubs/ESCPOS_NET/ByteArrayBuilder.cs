// Stand-in for the byte buffer of an outside ESC/POS library that no registry serves here.
using System.Collections.Generic;

namespace ESCPOS_NET.Utilities
{
    public class ByteArrayBuilder
    {
        private readonly List<byte> bytes = new List<byte>();

        public void Append(IEnumerable<byte> data) => bytes.AddRange(data);

        public byte[] ToArray() => bytes.ToArray();

        public void Clear() => bytes.Clear();
    }
}
