/*
 * Describes a subscription's state, plan and ordered feature list, with value equality. Account
 * equality delegates to this class for its subscription part. Feature lookup matches ids exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviNor
{
    public class MyPlexAccountFeature
    {
        public String Id { get; set; }

        public override bool Equals(object obj)
        {
            var compare = obj as MyPlexAccountFeature;
            if (compare == null)
                return false;

            // Ordinal string comparison, so ids that differ only in case are different features.
            return Id == compare.Id;
        }

        /// <summary>
        /// Hashes only the Id, so equal features hash equally; a null Id hashes to zero.
        /// </summary>
        public override int GetHashCode()
        {
            return Id == null ? 0 : Id.GetHashCode ();
        }
    }

    public class MyPlexAccountSubscription
    {
        public MyPlexAccountSubscription()
        {
            // Starting with an empty list lets IsFeatureEnabled run on a new subscription without
            // a null check.
            Features = new List<MyPlexAccountFeature>();
        }

        public bool Active { get; set; }
        public string Status { get; set; }
        public string Plan { get; set; }
        public List<MyPlexAccountFeature> Features { get; set; }

        public override bool Equals(object obj)
        {
            var compare = obj as MyPlexAccountSubscription;
            if (compare == null)
                return false;

            return Active == compare.Active && Status == compare.Status && Plan == compare.Plan && FeaturesEquals(compare);
        }

        public override int GetHashCode()
        {
            // Hashes the compared scalar fields only, so equal subscriptions hash equally; null
            // Status or Plan hash to zero.
            return Active.GetHashCode() ^ (Status == null ? 0 : Status.GetHashCode()) ^ (Plan == null ? 0 : Plan.GetHashCode());
        }

        /// <summary>
        /// The lists match when they are the same instance, or have equal length and pairwise-equal
        /// items in the same order. So [a, b] and [b, a] are unequal, and a null list equals only
        /// another null list.
        /// </summary>
        bool FeaturesEquals(MyPlexAccountSubscription that)
        {
            if (ReferenceEquals(Features, that.Features))
                return true;

            if (Features == null || that.Features== null || Features.Count != that.Features.Count)
                return false;

            for (int i = 0; i < Features.Count; ++i)
            {
                if (!Features[i].Equals(that.Features[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// This is a linear scan with an exact, case-sensitive id match, and it returns on the
        /// first hit. An empty list gives false.
        /// </summary>
        public bool IsFeatureEnabled(string id)
        {   
            foreach (MyPlexAccountFeature feature in Features)
            {
                if (feature.Id == id)
                    return true;
            }
            
            return false;
        }
    }
}
