using System;

namespace CoreEngine.BundleManager
{
	/// <summary>
	/// Text the inspector shows for a field.
	/// </summary>
	public class ToolTipAttribute : Attribute
	{
		public ToolTipAttribute(string[] lines)
		{
		}
	}

	/// <summary>
	/// Lets the inspector reorder the elements of an array field.
	/// </summary>
	public class ReorderableAttribute : Attribute
	{
	}
}
