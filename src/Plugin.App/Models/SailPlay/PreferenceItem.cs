namespace Plugin.App.Models.SailPlay
{
	/// <summary>
	/// Предпочтение гостя: маркетинговая акция и промокод, который её даёт
	/// </summary>
	public class PreferenceItem
	{
		/// <summary>
		/// Id, Name and Alias describe the action; PromoCode is the code that activates it.
		/// </summary>
		public int Id { get; set; }

		public string Name { get; set; }

		public string Alias { get; set; }

		public string Description { get; set; }

		public string PromoCode { get; set; }
	}
}
