#region Using Directives

using System;
using System.Collections.Generic;
using System.Text.Json;

#endregion

namespace CoreEngine.BundleManager
{
	internal static class BMUtility
	{
		/// <summary>
		/// Reads JSON into dictionaries, lists, long, double, string, bool and null.
		/// </summary>
		internal static T FromJSON<T>(string json)
		{
			using (var document = JsonDocument.Parse(json))
			{
				return (T)ToObject(document.RootElement);
			}
		}

		/// <summary>
		/// Returns the value under the key when it is a T or converts to one, else the default value.
		/// </summary>
		internal static T Val<T>(IDictionary<string, object> descr, string key, T defaultValue)
		{
			object value;
			if (!descr.TryGetValue(key, out value) || value == null)
				return defaultValue;
			if (value is T)
				return (T)value;
			try
			{
				return (T)(typeof(T).IsEnum ? Enum.ToObject(typeof(T), value) : Convert.ChangeType(value, typeof(T)));
			}
			catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
			{
				return defaultValue;
			}
		}

		private static object ToObject(JsonElement element)
		{
			switch (element.ValueKind)
			{
				case JsonValueKind.Object:
					var dict = new Dictionary<string, object>();
					foreach (var property in element.EnumerateObject())
					{
						dict[property.Name] = ToObject(property.Value);
					}
					return dict;
				case JsonValueKind.Array:
					var list = new List<object>();
					foreach (var item in element.EnumerateArray())
					{
						list.Add(ToObject(item));
					}
					return list;
				case JsonValueKind.Number:
					long integer;
					if (element.TryGetInt64(out integer))
						return integer;
					return element.GetDouble();
				case JsonValueKind.String:
					return element.GetString();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}
	}
}
