/*
 * Holds a server's name, id and version and round-trips them through a binary stream as three
 * strings, in the order Name, Id, version.
 */
using System;
using System.IO;

namespace BraviNor
{
    public class ValralioServerInfo : IBinarySerializable
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public Version Version
        {
            get;
            set;
        }
        /// <summary>
        /// Converts Version to and from text for serialization. A null Version is written as an
        /// empty string, and reading an empty string leaves Version unchanged. A malformed string
        /// makes new Version throw.
        /// </summary>
        private string StringVersion
        {
            get
            {
                return this.Version != null ? this.Version.ToString() : string.Empty;
            }

            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    this.Version = new Version(value);
                }
            }
        }

        public virtual void Write(BinaryWriter writer)
        {
            writer.WriteString(this.Name);
            writer.WriteString(this.Id);
            writer.WriteString(this.StringVersion);
        }

        public virtual void Read(BinaryReader reader)
        {
            this.Name = reader.ReadString();
            this.Id = reader.ReadString();
            this.StringVersion = reader.ReadString();
        }
    }
}
