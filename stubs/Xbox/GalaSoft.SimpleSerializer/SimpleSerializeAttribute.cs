// Stand-in for the SimpleSerializer attribute: names the JSON key of a class or property.
using System;

namespace GalaSoft.SimpleSerializer
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class SimpleSerializeAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
