namespace Plugin.App.Models.SailPlay
{
	/// <summary>
	/// Данные быстрого чекина из qr-кода "s_p:{json}"
	/// </summary>
	public class QuickCheckinData
	{
		/// <summary>
		/// May be null; HasGuest uses null-conditional access, so a code carrying only a promo code
		/// is still valid.
		/// </summary>
		public GuestInfo GuestInfo { get; set; }

		public string Promocode { get; set; }

		/// <summary>
		/// В коде есть гость: телефон или номер карты
		/// </summary>
		public bool HasGuest() => !string.IsNullOrWhiteSpace(GuestInfo?.PhoneNumber) || !string.IsNullOrWhiteSpace(GuestInfo?.CodeNumber);

		/// <summary>
		/// В коде есть промокод
		/// </summary>
		public bool HasPromocode() => !string.IsNullOrWhiteSpace(Promocode);
	}

	/// <summary>
	/// Гость быстрого чекина
	/// </summary>
	public class GuestInfo
	{
		public string PhoneNumber { get; set; }

		/// <summary>
		/// Номер карты
		/// </summary>
		public string CodeNumber { get; set; }
	}
}
