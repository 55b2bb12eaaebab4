/*
 * Holds bundle-manager settings (bundle file suffix, download thread count and retry time), either
 * from built-in values or from JSON text through LoadFromContent, which passes the decoded
 * dictionary to the protected constructor.
 */
#region Using Directives

using System.Collections.Generic;

#endregion

namespace CoreEngine.BundleManager
{
	internal class BMConfiguration
	{
		#region Metadata Constructors

		internal BMConfiguration()
		{
			BundleSuffix = "unity3d";
			DownloadThreadCount = 1;
			DownloadRetryTime = 2;
		}

		#endregion

		#region Constructors

		protected BMConfiguration(IDictionary<string, object> descr)
		{
			BundleSuffix = BMUtility.Val(descr, "bundleSuffix", "unity3d");
			// Defaults are passed as long and the result is cast to int. They match the
			// parameterless constructor, so both ways of building start from the same values.
			DownloadThreadCount = (int)(BMUtility.Val(descr, "downloadThreadsCount", 1L));
			DownloadRetryTime = (int)(BMUtility.Val(descr, "downloadRetryTime", 2L));
		}

		#endregion

		#region Public Members

		internal string BundleSuffix { get; set; }
		internal int DownloadThreadCount { get; set; }
		internal int DownloadRetryTime { get; set; }

		#endregion

		#region Public Methods

		internal static BMConfiguration LoadFromContent(string content)
		{
			return new BMConfiguration(BMUtility.FromJSON<IDictionary<string, object>>(content));
		}

		#endregion
	}
}
