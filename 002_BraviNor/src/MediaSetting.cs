/*
 * XmlSerializer shape for one setting element, mapping its lowercase attributes onto properties.
 * Only hidden and advanced are converted, to bool, so their text must be true, false, 1 or 0 or
 * deserialization fails.
 */
using System;
using System.Xml.Serialization;

namespace BraviNor
{
    public class MediaSetting
    {

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("label")]
        public string Label { get; set; }

        [XmlAttribute("default")]
        public string Default { get; set; }

        [XmlAttribute("summary")]
        public string Summary { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlAttribute("hidden")]
        public bool IsHidden { get; set; }

        [XmlAttribute("advanced")]
        public bool IsAdvanced { get; set; }

        [XmlAttribute("group")]
        public string Group { get; set; }
    }
}
