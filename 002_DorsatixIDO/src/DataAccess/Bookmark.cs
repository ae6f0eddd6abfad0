using System;
using System.Xml.Serialization;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess
{
	/// <summary>
	/// Supports returning/paging starting from a defined position in an IDO's result set.
	/// </summary>
	[XmlRoot("B")]
	public class Bookmark : XmlSerializableObject
	{
		[XmlArray("P"), XmlArrayItem("p")]
		public string[] PropertyNames;

		[XmlArray("D"), XmlArrayItem("f")]
		public bool[] DescendingFlags;

		/// <summary>
		/// The starting row (first row) of the result set's page.
		/// </summary>
		[XmlArray("F"), XmlArrayItem("v")]
		public string[] FirstRow;

		/// <summary>
		/// The ending row (last row) of the result set's page.
		/// </summary>
		[XmlArray("L"), XmlArrayItem("v")]
		public string[] LastRow;

		public Bookmark()
		{
		}

		public Bookmark(int propertyCount)
		{
			// All four arrays get the same length, one slot per property, so index i in each array
			// describes the same property.
			PropertyNames = new string[propertyCount];
			DescendingFlags = new bool[propertyCount];
			FirstRow = new string[propertyCount];
			LastRow = new string[propertyCount];
		}

		public static Bookmark FromXml(string xml)
		{
			Bookmark bookmark = null;

			try {
				// Null or empty text gives a bookmark whose four arrays are null, not empty.
				if (string.IsNullOrEmpty(xml))
				{
					// new, undefined bookmark
					bookmark = new Bookmark();
				}
				else
				{
					bookmark = FromXml(typeof(Bookmark), xml) as Bookmark;
				}
			}
			catch (Exception) {
				// Any deserialization failure is reported as an invalid bookmark, with the raw
				// text in the message.
				MGException.Throw("Invalid bookmark value: {0}", xml);
			}

			return bookmark;
		}

	}
}
