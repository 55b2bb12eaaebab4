/*
 * Describes downloadable bundles and their versions. LoadFromContent decodes JSON that maps each
 * bundle name to a descriptor dictionary, and builds one BundleData per entry from it: size,
 * resource type, version and the next-upload increment. BundleVersion is a three-part version.
 * Each part is kept within 0..255 so the three pack into one int identifier, and Next steps the
 * version at a chosen precision.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace CoreEngine.BundleManager
{
	public class BundleData
	{
		#region Metadata Constructors

		internal BundleData(string name)
		{
			Name = name;
			Size = 0L;
			ResourceType = "Undefined";
		}

		#endregion

		#region Constructors

		protected BundleData(string name, IDictionary<string, object> descr)
		{
			Name = name;
			Size = BMUtility.Val(descr, "size", 0L);
			// A null descriptor gives version 0.0.0 (see the BundleVersion dictionary
			// constructor).
			Version = new BundleVersion(BMUtility.Val<IDictionary<string, object>>(descr, "version", null));
			ResourceType = BMUtility.Val(descr, "resourceType", "Undefined");
			IncrementOnNextUpload = BMUtility.Val(descr, "IncrementOnNextUpload", BundleVersion.Precision.Patch);
		}

		#endregion

		#region Public Members

		protected internal string Name { get; protected set; }

		internal virtual long Size { get; set; }

		internal virtual BundleVersion Version { get; set; }
		internal virtual BundleVersion.Precision IncrementOnNextUpload { get; set; }
		internal string ResourceType { get; set; }

		#endregion

		#region Public Methods

		internal static IDictionary<string, BundleData> LoadFromContent(string content)
		{
			var baseDict = BMUtility.FromJSON<IDictionary<string, object>>(content);
			var result = new Dictionary<string, BundleData>(baseDict.Count);

			foreach (var kvp in baseDict)
			{
				// A value that is not a dictionary makes this cast throw InvalidCastException.
				var bundleDescr = (IDictionary<string, object>)kvp.Value;
				var data = new BundleData(kvp.Key, bundleDescr);
				result[data.Name] = data;
			}

			return result;
		}

		#endregion
	}

	public struct BundleVersion : IComparable<BundleVersion>
	{
		public enum Precision
		{
			Patch = 0,
			Minor = 1,
			Major = 2,
			None = 3,
		}

		public static readonly BundleVersion Zero = new BundleVersion();

		public int Major;
		public int Minor;
		public int Patch;

		public BundleVersion(int major = 0, int minor = 0, int patch = 0)
		{
			// Masking keeps each part within 0..255, so 256 wraps to 0. NextPatch from x.y.255
			// gives x.y.0 and does not carry into Minor.
			Major = (major & 0xFF);
			Minor = (minor & 0xFF);
			Patch = (patch & 0xFF);
		}

		public BundleVersion(IDictionary<string, object> descr)
			: this()
		{
			if (descr == null)
				return;

			Major = (int)BMUtility.Val(descr, "maj", 0L) & 0xFF;
			Minor = (int)BMUtility.Val(descr, "min", 0L) & 0xFF;
			Patch = (int)BMUtility.Val(descr, "rev", 0L) & 0xFF;
		}

		internal int Identifier
		{
			// Packs as Major<<16 | Minor<<8 | Patch. For example, 1.2.3 gives 0x010203 = 66051,
			// and FromIdentifier reverses it.
			get { return ((Major << 16) | (Minor << 8) | Patch); }
		}

		public BundleVersion NextMajor
		{
			get { return new BundleVersion(Major + 1, 0, 0); }
		}

		public BundleVersion NextMinor
		{
			get { return new BundleVersion(Major, Minor + 1, 0); }
		}

		public BundleVersion NextPatch
		{
			get { return new BundleVersion(Major, Minor, Patch + 1); }
		}

		public static BundleVersion FromIdentifier(int id)
		{
			return new BundleVersion((id >> 16) & 0xFF, (id >> 8) & 0xFF, id & 0xFF);
		}

		public IDictionary<string, int> Describe()
		{
			var result = new Dictionary<string, int>();
			result.Add("maj", Major);
			result.Add("min", Minor);
			result.Add("rev", Patch);
			return result;
		}

		public BundleVersion Next(Precision precision)
		{
			if (precision == Precision.Patch)
				return NextPatch;
			if (precision == Precision.Minor)
				return NextMinor;
			if (precision == Precision.Major)
				return NextMajor;
			// Precision.None, or any other value, returns an unchanged copy.
			return new BundleVersion(Major, Minor, Patch);
		}

		public int CompareTo(BundleVersion other)
		{
			return CompareTo(other, Precision.Patch);
		}

		public int CompareTo(BundleVersion other, Precision precision)
		{
			var comparison = Major.CompareTo(other.Major);
			// Precision cuts the comparison short: Major, and also None, compare only the majors,
			// while Minor ignores the patch. For example, 1.2.3 against 1.2.9 at Minor precision
			// gives 0.
			if (comparison != 0 || precision >= Precision.Major) return comparison;
			comparison = Minor.CompareTo(other.Minor);
			if (comparison != 0 || precision >= Precision.Minor) return comparison;
			return Patch.CompareTo(other.Patch);
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}.{2}", Major, Minor, Patch);
		}
	}
}
