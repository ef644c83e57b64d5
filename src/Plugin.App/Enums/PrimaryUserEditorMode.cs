/*
 * Two modes for the primary user editor: Registration and NewCard.
 */
namespace Plugin.App.Enums
{
	public enum PrimaryUserEditorMode
	{
		Registration,
		NewCard
	}
}
