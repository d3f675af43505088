/*
 * Maps an XML account document with a root user element onto plain objects for XmlSerializer.
 * Title and Id are read from attributes on the root, while email, username, token, subscription
 * and entitlements come from child elements. AccountData also works out, from the entitlements,
 * whether the account holds a Valralio pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BraviNor
{
    [XmlRoot( "user" )]
    public class AccountData
    {
        [XmlElement( "email" )]
        public string Email { get; set; }

        [XmlElement( "username" )]
        public string Username { get; set; }

        [XmlAttribute( "title" )]
        public string Title { get; set; }

        [XmlElement( "authentication-token" )]
        public string AuthToken { get; set; }

        [XmlElement( "subscription" )]
        public AccountSubscription Subscription { get; set; }

        [XmlElement( "entitlements" )]
        public AccountEntitlements Entitlements { get; set; }

        [XmlAttribute( "id" )]
        public string Id { get; set; }

        /// <summary>
        /// True when entitlements exist and either the all attribute is exactly "1", or any
        /// entitlement id matches "xbox_360" ignoring case. For example, all="0" with an
        /// entitlement id "XBOX_360" gives true. A missing entitlements element, or one with
        /// neither condition, gives false.
        /// </summary>
        public bool HasValralioPass
        {
            get
            {
                return (Entitlements != null && ((Entitlements.All == "1") || (Entitlements.Entitlements != null
                        && Entitlements.Entitlements.Any( f => ( f.Id != null && f.Id.Equals( "xbox_360", StringComparison.InvariantCultureIgnoreCase ) ) ))));
            }
        }
    }

    public class AccountSubscription
    {
        [XmlAttribute( "active" )]
        public string Active { get; set; }

        [XmlAttribute( "status" )]
        public string Status { get; set; }

        [XmlAttribute( "plan" )]
        public string Plan { get; set; }

        /// <summary>
        /// Each repeated feature child element becomes one list item, and their document order is
        /// kept.
        /// </summary>
        [XmlElement( "feature" )]
        public List<AccountFeature> Features { get; set; }
    }

    public class AccountFeature
    {
        [XmlAttribute( "id" )]
        public string Id { get; set; }
    }

    public class AccountEntitlements
    {
        [XmlAttribute( "all" )]
        public string All { get; set; }

        /// <summary>
        /// Each repeated entitlement element becomes one item, and HasValralioPass scans these
        /// items.
        /// </summary>
        [XmlElement( "entitlement" )]
        public List<AccountEntitlement> Entitlements { get; set; }
    }

    public class AccountEntitlement
    {
        [XmlAttribute( "id" )]
        public string Id { get; set; }
    }
}
