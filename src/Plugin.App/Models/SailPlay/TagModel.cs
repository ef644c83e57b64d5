using Plugin.App.Enums;

namespace Plugin.App.Models.SailPlay
{
	/// <summary>
	/// Тег гостя и его категория
	/// </summary>
	public class TagModel
	{
		/// <summary>
		/// The tag text; OrderProductCommentService joins these values into the order comment.
		/// </summary>
		public string TagValue { get; set; }

		public TagCategoryName TagCategory { get; set; }
	}
}
