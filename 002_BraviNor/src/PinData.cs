/*
 * Serializer shape for a pin object, mapping its id, code, expires_at and auth_token fields onto
 * string properties. The expiry is left as unparsed text.
 */
using Microsoft.Xbox.Security.XAuth;
using GalaSoft.SimpleSerializer;

namespace BraviNor
{
    [SimpleSerialize(Name = "pin")]
    public class PinData
    {
        [SimpleSerialize(Name = "id")]
        public string id
        { 
            get;
            set;
        }

        [SimpleSerialize(Name = "code")]
        public string Code
        {
            get;
            set;
        }

        [SimpleSerialize(Name = "expires_at")]
        public string Expires_at
        {
            get;
            set;
        }

        [SimpleSerialize(Name = "auth_token")]
        public string Auth_token
        {
            get;
            set;
        }
    }
}
