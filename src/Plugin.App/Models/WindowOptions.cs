using Plugin.App.Enums;

namespace Plugin.App.Models
{
	/// <summary>
	/// Параметры открытия окна
	/// </summary>
	public class WindowOptions
	{
		/// <summary>
		/// QuickCheckin is passed when loyalty opens automatically on the way to payment.
		/// </summary>
		public OpenKind OpenKind { get; set; }
	}
}
