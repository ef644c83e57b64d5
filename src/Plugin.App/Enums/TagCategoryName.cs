/*
 * Tag categories passed to GetCategoryTags; Unknown is zero, the enum's default value.
 */
namespace Plugin.App.Enums
{
	public enum TagCategoryName
	{
		Unknown = 0,
		Visible = 1,
		Manual = 2,
		FromLocalConfig = 3,
	}
}
