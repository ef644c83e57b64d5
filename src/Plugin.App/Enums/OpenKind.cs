/*
 * Kinds of loyalty window opening; QuickCheckin is used when the order already has a client.
 */
namespace Plugin.App.Enums
{
	public enum OpenKind
	{
		Default,
		QuickCheckin
	}
}
