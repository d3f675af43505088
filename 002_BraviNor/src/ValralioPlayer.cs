/*
 * Describes a discovered player device: its content type, protocol, protocol version and
 * capabilities. It also provides an obsolescence check against the server manager's minimum
 * version and a comparison that tolerates nulls, for sorting.
 */
using System;

namespace BraviNor
{
    public class ValralioPlayer : ValralioDevice
    {
        public ValralioPlayer()
        {

        }
        public string ContentType { get; internal set; }
        public string Protocol { get; internal set; }
        public Version ProtocolVersion { get; internal set; }

        public PlayerProtocolCapabilities PlayerCapabilities
        {
            get;
            internal set;
        }

        public override bool IsObsolete
        {
            get
            {
                // A null version is never obsolete; otherwise a version is obsolete only when it
                // is below the minimum.
                return this.ProtocolVersion != null && this.ProtocolVersion < ValralioServerManager.MinimumPlayerProtocolVersion;
            }
        }

        #region Sorting

        /// <summary>
        /// Nulls sort before any player and the same reference compares equal; otherwise the order
        /// follows Id.
        /// </summary>
        public static int CompareTo(ValralioPlayer player1, ValralioPlayer player2)
        {
            if (object.ReferenceEquals(player1, player2))
            {
                return 0;
            }
            else if (player1 == null)
            {
                return -1;
            }
            else if (player2 == null)
            {
                return 1;
            }

            return player1.Id.CompareTo(player2.Id);
        }

        #endregion
    }
}
