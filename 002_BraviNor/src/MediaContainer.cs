/*
 * Shapes for XmlSerializer that bind a MediaContainer document whose Timeline children carry all
 * their details as XML attributes. Every value stays a string exactly as received, so callers must
 * parse numbers and flags themselves. An absent attribute leaves its property null. The XML names
 * come from the property names, which is why those names keep their lowercase spelling.
 */
using System.Xml.Serialization;

namespace BraviNor
{
    /// <summary>
    /// The empty namespace and IsNullable false make the serializer expect an unqualified
    /// MediaContainer root with no xsi:nil. AnonymousType keeps the type from being named in any
    /// generated schema.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class MediaContainer
    {

        private MediaContainerTimeline[] timelineField;

        private string locationField;

        private string commandIDField;

        private string machineIdentifierField;

        /// <summary>
        /// Each repeated Timeline child element becomes one array entry, in document order.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Timeline")]
        public MediaContainerTimeline[] Timeline
        {
            get
            {
                return this.timelineField;
            }
            set
            {
                this.timelineField = value;
            }
        }

        /// <summary>
        /// Bound to the location attribute of the root. The lowercase property name is the
        /// attribute name, so renaming the property changes which attribute is read.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string location
        {
            get
            {
                return this.locationField;
            }
            set
            {
                this.locationField = value;
            }
        }

    }




    /// <summary>
    /// Uses the same serializer settings as MediaContainer. With no element name given, its own
    /// root name defaults to MediaContainerTimeline.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class MediaContainerTimeline
    {

        /// <summary>
        /// These are plain backing fields. The serializer reads and writes the public properties,
        /// so the fields carry no attributes of their own.
        /// </summary>
        private string urlField;

        private string tokenField;

        private string seekRangeField;

        private string timeField;

        private string addressField;

        private string portField;

        private string machineIdentifierField;

        private string durationField;

        private string guidField;

        private string keyField;

        private string ratingKeyField;

        private string protocolField;

        private string audioStreamIDField;

        private string stateField;

        private string subtitleStreamIDField;

        private string containerKeyField;

        private string playQueueIDField;

        private string playQueueVersionField;

        private string playQueueItemIDField;

        private string repeatField;

        private string muteField;

        private string shuffleField;

        private string volumeField;

        private string locationField;

        private string controllableField;

        private string typeField;

        /// <summary>
        /// Like every property here, url maps to the attribute of the same name, matched
        /// case-sensitively. It is null when the attribute is absent.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string url
        {
            get
            {
                return this.urlField;
            }
            set
            {
                this.urlField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string token
        {
            get
            {
                return this.tokenField;
            }
            set
            {
                this.tokenField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string seekRange
        {
            get
            {
                return this.seekRangeField;
            }
            set
            {
                this.seekRangeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string time
        {
            // Kept as text like the rest. Parse it before any arithmetic, and allow for null when
            // the attribute is missing.
            get
            {
                return this.timeField;
            }
            set
            {
                this.timeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string address
        {
            get
            {
                return this.addressField;
            }
            set
            {
                this.addressField = value;
            }
        }

        /// <summary>
        /// The port arrives as text. Convert it before any numeric use, because a missing attribute
        /// gives null rather than zero.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string port
        {
            get
            {
                return this.portField;
            }
            set
            {
                this.portField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string machineIdentifier
        {
            get
            {
                return this.machineIdentifierField;
            }
            set
            {
                this.machineIdentifierField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string duration
        {
            get
            {
                return this.durationField;
            }
            set
            {
                this.durationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string guid
        {
            // Not a System.Guid, so malformed text is accepted without error.
            get
            {
                return this.guidField;
            }
            set
            {
                this.guidField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }

        /// <summary>
        /// Separate from key. The two are different attributes and nothing here relates them.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ratingKey
        {
            get
            {
                return this.ratingKeyField;
            }
            set
            {
                this.ratingKeyField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string protocol
        {
            get
            {
                return this.protocolField;
            }
            set
            {
                this.protocolField = value;
            }
        }

        /// <summary>
        /// These use the same stream ids that ValralioSelectStreamsRequest sends.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string audioStreamID
        {
            get
            {
                return this.audioStreamIDField;
            }
            set
            {
                this.audioStreamIDField = value;
            }
        }

        /// <summary>
        /// Raw text with no enum conversion, so unknown values pass through unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string state
        {
            get
            {
                return this.stateField;
            }
            set
            {
                this.stateField = value;
            }
        }

        /// <summary>
        /// Paired with audioStreamID. Both stay as text, so an empty attribute gives an empty
        /// string while a missing one gives null.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string subtitleStreamID
        {
            get
            {
                return this.subtitleStreamIDField;
            }
            set
            {
                this.subtitleStreamIDField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string containerKey
        {
            get
            {
                return this.containerKeyField;
            }
            set
            {
                this.containerKeyField = value;
            }
        }

        /// <summary>
        /// The three playQueue attributes are read as independent strings, and nothing here checks
        /// that they belong together.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string playQueueID
        {
            get
            {
                return this.playQueueIDField;
            }
            set
            {
                this.playQueueIDField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string playQueueVersion
        {
            get
            {
                return this.playQueueVersionField;
            }
            set
            {
                this.playQueueVersionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string playQueueItemID
        {
            get
            {
                return this.playQueueItemIDField;
            }
            set
            {
                this.playQueueItemIDField = value;
            }
        }

        /// <summary>
        /// Flag-like attributes such as repeat, mute and shuffle are not converted to bool, so the
        /// caller must compare their raw text.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string repeat
        {
            get
            {
                return this.repeatField;
            }
            set
            {
                this.repeatField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string mute
        {
            get
            {
                return this.muteField;
            }
            set
            {
                this.muteField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string shuffle
        {
            get
            {
                return this.shuffleField;
            }
            set
            {
                this.shuffleField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string volume
        {
            get
            {
                return this.volumeField;
            }
            set
            {
                this.volumeField = value;
            }
        }

        /// <summary>
        /// Separate from MediaContainer.location. Each Timeline carries its own value.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string location
        {
            get
            {
                return this.locationField;
            }
            set
            {
                this.locationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string controllable
        {
            get
            {
                return this.controllableField;
            }
            set
            {
                this.controllableField = value;
            }
        }

        /// <summary>
        /// The lowercase name matches the type attribute. A property named Type would bind to a
        /// differently named attribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
    }
}
