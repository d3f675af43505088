using System.Collections.Generic;

namespace BraviNor
{
  /// <summary>
  /// A "container" object that defines a profile for media that can be directly played.
  /// </summary>
  public class DirectPlayProfile
  {
    public List<string> Containers
    {
      get;
      set;
    }

    public List<string> VideoCodecs
    {
      get;
      set;
    }

    public List<string> AudioCodecs
    {
      get;
      set;
    }

    public List<string> Protocols
    {
      get;
      set;
    }
  }
}
