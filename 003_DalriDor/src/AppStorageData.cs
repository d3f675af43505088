/*
 * Saves the current preferences to a binary stream after a version string, and on load reads that
 * string first so the reader is positioned at the preferences.
 */
using IdentityMine.Xbox.Presentation.Helpers;
using System.IO;

namespace DalriDor
{
    public class AppStorageData : ISerializeBinary
    {
        public void Load(BinaryReader reader)
        {
            var version = reader.ReadString();
            Valralio.Preferences.Current.Read(reader);
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write("1.0.3");
            Valralio.Preferences.Current.Write(writer);
        }
    }
}
