/*
 * A plain data record describing a container, codec and protocol set that can be played without
 * transcoding.
 */
using BraviNor;
using System.Collections.Generic;

namespace Valralio {
	public class DirectPlayProfile {
		public List<string> Containers { get; set; }
		public List<string> VideoCodecs { get; set; }
		public List<string> AudioCodecs { get; set; }
		public List<string> Protocols { get; set; }
		public bool RequiresMediaCenterPack { get; set; }
	}
}
