/*
 * Contract for types that write themselves to, and read themselves from, binary streams.
 */
using System.IO;


namespace BraviNor
{
    public interface IBinarySerializable
    {
        void Write(BinaryWriter writer);
        void Read(BinaryReader reader);
    }
}
