using System.Collections.Generic;

namespace Plugin.App.Models.Configs
{
	/// <summary>
	/// Правила отправки закрытых заказов в SailPlay
	/// </summary>
	public class OrderHandlingRule
	{
		private List<string> _sourcesForSendig = new List<string>();

		/// <summary>
		/// Отправлять заказы зала
		/// </summary>
		public bool SendingHallOrders { get; set; } = true;

		/// <summary>
		/// Отправлять заказы доставки
		/// </summary>
		public bool SendingDeliveryOrders { get; set; }

		/// <summary>
		/// Отправлять заказы доставки без источника
		/// </summary>
		public bool SendingDeliveryWithoutSource { get; set; }

		/// <summary>
		/// Источники заказов доставки, которые отправляются
		/// </summary>
		public List<string> SourcesForSendig
		{
			get => _sourcesForSendig;
			// Assigning null stores an empty list, so SourcesForSendig never returns null.
			set => _sourcesForSendig = value ?? new List<string>();
		}
	}
}
