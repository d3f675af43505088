// Stand-in for the media server's library database: library.xml in memory, with watched state and ratings kept on its elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace StubServer
{
	/// <summary>
	/// Loads library.xml, gives every item its computed attributes (key, parent and grandparent
	/// attributes, section, part and subtitle addresses) and answers the queries the media server
	/// needs. Callers lock on the instance.
	/// </summary>
	public class MediaLibrary
	{
		public const string LibraryIdentifier = "com.plexapp.plugins.library";

		readonly Dictionary<string, XElement> _items = new Dictionary<string, XElement>();

		public MediaLibrary(XElement root)
		{
			Root = root;
			foreach (var section in Sections)
			{
				foreach (var item in section.Elements().Where(IsItem))
				{
					Prepare(item, section, null);
				}
			}
			foreach (var channel in Channels)
			{
				foreach (var item in channel.Elements().Where(IsItem))
				{
					Prepare(item, null, null);
					foreach (var entry in item.DescendantsAndSelf().Where(IsItem))
					{
						entry.SetAttributeValue("key", channel.Attribute("key").Value + "/" + entry.Attribute("ratingKey").Value);
					}
				}
			}
		}

		public XElement Root { get; private set; }

		public string MachineIdentifier { get { return (string)Root.Attribute("machineIdentifier"); } }

		public IEnumerable<XElement> Sections { get { return Root.Elements("Section"); } }

		public IEnumerable<XElement> Channels { get { return Root.Elements("Channel"); } }

		public static bool IsItem(XElement element)
		{
			return element.Attribute("ratingKey") != null;
		}

		public static bool IsLeaf(XElement element)
		{
			return element.Name != "Directory";
		}

		void Prepare(XElement item, XElement section, XElement parent)
		{
			string ratingKey = item.Attribute("ratingKey").Value;
			_items[ratingKey] = item;
			string stamp = (string)item.Attribute("addedAt") ?? "0";
			item.SetAttributeValue("key", "/library/metadata/" + ratingKey + (IsLeaf(item) ? "" : "/children"));
			item.SetAttributeValue("thumb", "/library/metadata/" + ratingKey + "/thumb/" + stamp);
			if (parent == null)
			{
				item.SetAttributeValue("art", "/library/metadata/" + ratingKey + "/art/" + stamp);
			}
			if (section != null)
			{
				item.SetAttributeValue("librarySectionID", section.Attribute("key").Value);
				item.SetAttributeValue("librarySectionTitle", section.Attribute("title").Value);
				item.SetAttributeValue("librarySectionUUID", section.Attribute("uuid").Value);
			}
			if (parent != null)
			{
				CopyFamily(item, parent, "parent");
				if (parent.Parent != null && IsItem(parent.Parent))
				{
					CopyFamily(item, parent.Parent, "grandparent");
				}
			}
			foreach (var part in item.Elements("Media").Elements("Part"))
			{
				part.SetAttributeValue("key", "/library/parts/" + part.Attribute("id").Value + "/" + stamp + "/file." + (string)part.Attribute("container"));
				foreach (var stream in part.Elements("Stream").Where(s => (string)s.Attribute("codec") == "srt"))
				{
					stream.SetAttributeValue("key", "/library/streams/" + stream.Attribute("id").Value);
				}
			}
			foreach (var extra in item.Elements("Extras").Elements().Where(IsItem))
			{
				Prepare(extra, section, null);
				if (item.Attribute("primaryExtraKey") == null)
				{
					item.SetAttributeValue("primaryExtraKey", extra.Attribute("key").Value);
				}
			}
			foreach (var child in item.Elements().Where(IsItem))
			{
				Prepare(child, section, item);
			}
		}

		static void CopyFamily(XElement item, XElement relative, string prefix)
		{
			item.SetAttributeValue(prefix + "RatingKey", relative.Attribute("ratingKey").Value);
			item.SetAttributeValue(prefix + "Key", "/library/metadata/" + relative.Attribute("ratingKey").Value);
			item.SetAttributeValue(prefix + "Title", relative.Attribute("title").Value);
			item.SetAttributeValue(prefix + "Thumb", relative.Attribute("thumb").Value);
			if (relative.Attribute("index") != null)
			{
				item.SetAttributeValue(prefix + "Index", relative.Attribute("index").Value);
			}
			if (relative.Attribute("art") != null)
			{
				item.SetAttributeValue(prefix + "Art", relative.Attribute("art").Value);
			}
		}

		public XElement Find(string ratingKey)
		{
			XElement item;
			return ratingKey != null && _items.TryGetValue(ratingKey, out item) && item.Document != null ? item : null;
		}

		public XElement Section(string key)
		{
			return Sections.FirstOrDefault(s => (string)s.Attribute("key") == key);
		}

		public static XElement SectionOf(XElement item)
		{
			return item.AncestorsAndSelf("Section").FirstOrDefault();
		}

		public static IEnumerable<XElement> Children(XElement item)
		{
			return item.Elements().Where(IsItem);
		}

		public static IEnumerable<XElement> Leaves(XElement item)
		{
			return IsLeaf(item) ? new[] { item } : Children(item).SelectMany(Leaves);
		}

		/// <summary>
		/// Every item in a section (or the whole library), extras left out.
		/// </summary>
		public IEnumerable<XElement> AllItems(XElement section = null)
		{
			var sections = section == null ? Sections : new[] { section };
			return sections.SelectMany(s => s.Descendants()).Where(e => IsItem(e) && !e.Ancestors("Extras").Any());
		}

		/// <summary>
		/// The numeric type the server uses in type= queries.
		/// </summary>
		public static int TypeNumber(XElement item)
		{
			switch ((string)item.Attribute("type"))
			{
				case "movie": return 1;
				case "show": return 2;
				case "season": return 3;
				case "episode": return 4;
				case "artist": return 8;
				case "album": return 9;
				case "track": return 10;
				case "clip": return 12;
				case "photo": return item.Name == "Directory" ? 14 : 13;
				default: return 0;
			}
		}

		public static bool IsWatched(XElement item)
		{
			return IsLeaf(item) ? (int?)item.Attribute("viewCount") > 0 : Leaves(item).All(IsWatched);
		}

		/// <summary>
		/// A copy for the wire: nested items dropped, extras only on request, counts for directories.
		/// </summary>
		public static XElement Render(XElement item, bool withExtras = false)
		{
			var copy = new XElement(item.Name, item.Attributes());
			foreach (var child in item.Elements())
			{
				if (IsItem(child))
				{
					continue;
				}
				if (child.Name == "Extras")
				{
					if (withExtras)
					{
						var extras = child.Elements().Where(IsItem).ToList();
						copy.Add(new XElement("Extras", new XAttribute("size", extras.Count), extras.Select(e => Render(e))));
					}
					continue;
				}
				copy.Add(new XElement(child));
			}
			if (!IsLeaf(item))
			{
				var leaves = Leaves(item).ToList();
				copy.SetAttributeValue("leafCount", leaves.Count);
				copy.SetAttributeValue("viewedLeafCount", leaves.Count(IsWatched));
				copy.SetAttributeValue("childCount", Children(item).Count());
			}
			return copy;
		}

		public static XElement RenderSection(XElement section)
		{
			var copy = new XElement("Directory", section.Attributes());
			string key = section.Attribute("key").Value;
			copy.SetAttributeValue("thumb", "/library/sections/" + key + "/thumb");
			copy.SetAttributeValue("art", "/library/sections/" + key + "/art");
			return copy;
		}

		/// <summary>
		/// Applies the filters a section listing understands: type, genre, actor, director, year,
		/// contentRating, unwatched(Leaves), "attribute>" (at least) and "attribute&lt;" (below).
		/// </summary>
		public static IEnumerable<XElement> Filter(IEnumerable<XElement> items, IDictionary<string, string> query)
		{
			foreach (var pair in query)
			{
				string name = pair.Key, value = pair.Value;
				switch (name)
				{
					case "type":
						var types = value.Split(',').Select(int.Parse).ToList();
						items = items.Where(i => types.Contains(TypeNumber(i)));
						break;
					case "genre":
					case "actor":
					case "director":
					case "collection":
						string tagName = name == "actor" ? "Role" : char.ToUpperInvariant(name[0]) + name.Substring(1);
						items = items.Where(i => i.Elements(tagName).Any(t => (string)t.Attribute("id") == value || string.Equals((string)t.Attribute("tag"), value, StringComparison.OrdinalIgnoreCase)));
						break;
					case "year":
					case "contentRating":
						items = items.Where(i => (string)i.Attribute(name) == value);
						break;
					case "unwatched":
					case "unwatchedLeaves":
						if (value == "1")
						{
							items = items.Where(i => !IsWatched(i));
						}
						break;
					default:
						if (name.EndsWith(">") || name.EndsWith("<"))
						{
							string attribute = name.Substring(0, name.Length - 1);
							double bound = double.Parse(value, CultureInfo.InvariantCulture);
							bool atLeast = name.EndsWith(">");
							items = items.Where(i => i.Attribute(attribute) != null && (atLeast ? Number(i, attribute) >= bound : Number(i, attribute) < bound));
						}
						break;
				}
			}
			return items;
		}

		/// <summary>
		/// sort=attribute[:asc|:desc][,...]; titleSort falls back to title, "episode.addedAt" to addedAt.
		/// </summary>
		public static IEnumerable<XElement> Sort(IEnumerable<XElement> items, string sort)
		{
			if (string.IsNullOrEmpty(sort))
			{
				return items;
			}
			IOrderedEnumerable<XElement> ordered = null;
			foreach (string clause in sort.Split(','))
			{
				string[] parts = clause.Split(':');
				string attribute = parts[0].Replace("episode.", "");
				bool descending = parts.Length > 1 && parts[1] == "desc";
				Func<XElement, IComparable> keyOf = i => SortKey(i, attribute);
				if (ordered == null)
				{
					ordered = descending ? items.OrderByDescending(keyOf) : items.OrderBy(keyOf);
				}
				else
				{
					ordered = descending ? ordered.ThenByDescending(keyOf) : ordered.ThenBy(keyOf);
				}
			}
			return ordered;
		}

		static IComparable SortKey(XElement item, string attribute)
		{
			string value = (string)item.Attribute(attribute);
			if (value == null && attribute == "titleSort")
			{
				value = (string)item.Attribute("title");
			}
			double number;
			if (attribute != "titleSort" && attribute != "title" && double.TryParse(value ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return number;
			}
			return (value ?? "").ToLowerInvariant();
		}

		static double Number(XElement item, string attribute)
		{
			double number;
			double.TryParse((string)item.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
			return number;
		}

		/// <summary>
		/// Marks a leaf (or every leaf under a directory) watched or unwatched.
		/// </summary>
		public static void SetWatched(XElement item, bool watched, long now)
		{
			foreach (var leaf in Leaves(item))
			{
				if (watched)
				{
					leaf.SetAttributeValue("viewCount", ((int?)leaf.Attribute("viewCount") ?? 0) + 1);
					leaf.SetAttributeValue("lastViewedAt", now);
				}
				else
				{
					leaf.SetAttributeValue("viewCount", null);
				}
				leaf.SetAttributeValue("viewOffset", null);
			}
		}
	}
}
