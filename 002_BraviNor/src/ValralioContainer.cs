using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraviNor
{
    public class ValralioContainer : ValralioObject, IBinarySerializable
    {
        public string Address
        {
            get;
            internal set;
        }

        public PlexClient Client
        {
            get;
            internal set;
        }

        public List<PlexItem> Children
        {
            get;
            internal set;
        }

        /// <summary>
        /// Accepts a MediaContainer, Hub or ASContainer root. Any other element makes
        /// ReadStartElement throw, and that error is wrapped in PlexException.
        /// </summary>
        internal ValralioContainer(PlexClient client, string address, XmlReader reader)
        {
            this.Client = client;
            this.Address = address;

            Children = new List<PlexItem>();

            try 
            {
                
                CopyAttributes(reader);
                // Captured before the start element is consumed; afterwards the reader no longer
                // points at it.
                bool isEmptyElement = reader.IsEmptyElement;
                if (reader.IsStartElement("MediaContainer"))
                    reader.ReadStartElement("MediaContainer");
                else if (reader.IsStartElement("Hub"))
                    reader.ReadStartElement("Hub");
                else
                    reader.ReadStartElement("ASContainer");

                if (!isEmptyElement)
                {
                    while (reader.IsStartElement())
                    {
                        PlexItem item = new PlexItem(Client, this, reader);
                        // Items that share a key keep only the first one seen. Items without a key
                        // are always kept, duplicates included. This check is quadratic in the
                        // number of children.
                        // Play queue entries of one item differ in playQueueItemID and are all kept.
                        if (!String.IsNullOrEmpty(item.Get("key")))
                        {
                            // filter out any duplicates...
                            if (!Children.Any(p => p.Get("key") == item.Get("key") && p.Get("playQueueItemID") == item.Get("playQueueItemID")))
                            {
                                Children.Add(item);
                            }
                        }
                        else
                        {
                            Children.Add(item);
                        }

                    }

                    reader.ReadEndElement();
                }
            }
            catch (XmlException ex)
            {
                throw new PlexException(ex.Message, ex);
            }
        }

        public string GetAbsolute(string name)
        {
            string url = Get(name);
            if (!String.IsNullOrEmpty(url))
            {
                url = MakeAbsoluteUrl(url);
            }
            return url;
        }

        public string MakeAbsoluteUrl(string path)
        {
            // The path is combined with the container's own address first, then with the client's
            // base.
            return Client.MakeAbsoluteUrl(PlexClient.CombinePaths(Address, path));
        }

        public override void Write(BinaryWriter writer)
        {
            // Read must mirror this order exactly: base fields, then Address, Client and Children.
            base.Write(writer);

            writer.WriteString(Address);
            writer.Write(Client);
            writer.WriteList(Children);
        }

        public override void Read(BinaryReader reader)
        {
            base.Read(reader);

            Address = reader.ReadString();
            Client = reader.Read<PlexClient>();
            Children = reader.ReadList<PlexItem>();
        }
    }
}
