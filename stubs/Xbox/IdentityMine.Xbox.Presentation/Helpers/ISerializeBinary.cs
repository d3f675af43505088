// Stand-in for the app framework's ISerializeBinary: data a store reads and writes as binary.
using System.IO;

namespace IdentityMine.Xbox.Presentation.Helpers
{
    public interface ISerializeBinary
    {
        void Load(BinaryReader reader);

        void Save(BinaryWriter writer);
    }
}
