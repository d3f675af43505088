/*
 * Holds a signed-in account's profile and subscription in memory. Value equality covers every
 * field, including the nested subscription. Signed-in status depends only on whether an access
 * token is present.
 */
using System;

namespace BraviNor
{
    public class MyPlexAccount
    {
        public MyPlexAccount()
        {
            // Starting with an empty subscription means a new account never has a null
            // Subscription for Equals to call into.
            Subscription = new MyPlexAccountSubscription();
        }
        
        public bool IsSignedIn
        {
            // Signing out only needs AccessToken cleared to null or empty; the other fields are
            // ignored here.
            get { return !String.IsNullOrEmpty(AccessToken); }
        }

        public string Username { get; set; }
        public string EmailAddress { get; set; }
        public string AccessToken { get; set; }
        public DateTime JoinedAt { get; set; }
        public long Id { get; set; }
        public string Thumb { get; set; }
        public string QueueEmail { get; set; }
        /// <summary>
        /// The internal setter lets only this assembly replace the subscription object.
        /// </summary>
        public MyPlexAccountSubscription Subscription { get; internal set; }

        public override bool Equals(object obj)
        {
            var compare = obj as MyPlexAccount;
            if (compare == null)
                return false;

            // The comparison is field by field with ordinal string equality. The subscription
            // comparison also checks feature lists in order.
            return Username == compare.Username && EmailAddress == compare.EmailAddress && AccessToken == compare.AccessToken &&  
                JoinedAt == compare.JoinedAt && Id == compare.Id && Thumb == compare.Thumb && QueueEmail == compare.QueueEmail &&  
                Subscription.Equals(compare.Subscription);
        }

        /// <summary>
        /// Null string fields hash as zero. Only the fields compared by Equals are mixed in,
        /// so two accounts that compare equal hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            // The string hashes, JoinedAt and Id are combined by XOR. A field whose value matches
            // another's can cancel it out, but equal accounts still hash alike.
            int hash = (Username != null ? Username.GetHashCode() : 0) ^ (EmailAddress != null ? EmailAddress.GetHashCode() : 0) ^ 
                (AccessToken != null ? AccessToken.GetHashCode() : 0) ^ JoinedAt.GetHashCode() ^ Id.GetHashCode() ^ 
                (Thumb != null ? Thumb.GetHashCode() : 0) ^ (QueueEmail != null ? QueueEmail.GetHashCode() : 0);
            if (Subscription != null)
                hash ^= Subscription.GetHashCode();

            return hash;
        }
    }
}
