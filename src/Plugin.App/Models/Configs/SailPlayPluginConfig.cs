using System.Collections.Generic;
using Clients.SailPlay.Models;

namespace Plugin.App.Models.Configs
{
	/// <summary>
	/// Конфигурация плагина
	/// </summary>
	public class SailPlayPluginConfig
	{
		/// <summary>
		/// Аккаунт SailPlay, с которым работает плагин
		/// </summary>
		public SailPlayConfig FirstSailPlayAccount { get; set; } = new SailPlayConfig();

		/// <summary>
		/// Every reference-typed member except RangeCountCharCardNumber gets a default, so a new
		/// config has no null accounts, tag list or order rule; RangeCountCharCardNumber starts
		/// null.
		/// </summary>
		public SailPlayConfig SecondSailPlayAccount { get; set; } = new SailPlayConfig();

		/// <summary>
		/// Списание бонусов
		/// </summary>
		public bool IsBonusesUse { get; set; }

		public bool PrintAdditionalInformation { get; set; }

		/// <summary>
		/// Показывать окно лояльности при переходе к оплате
		/// </summary>
		public bool AutoShowLoyalty { get; set; }

		public bool RegistrationEnabled { get; set; }

		public bool DarkMode { get; set; }

		/// <summary>
		/// Количество символов номера карты: "10" или диапазон "1-10"
		/// </summary>
		public string RangeCountCharCardNumber { get; set; }

		/// <summary>
		/// Ручные теги из локальной конфигурации
		/// </summary>
		public List<string> TagList { get; set; } = new List<string>();

		public bool IsAcceptManualCheckIn { get; set; }

		/// <summary>
		/// Скрыть кнопку «Лояльность» на экране заказа
		/// </summary>
		public bool HideLoyaltyButton { get; set; }

		/// <summary>
		/// Правила отправки закрытых заказов в SailPlay
		/// </summary>
		public OrderHandlingRule OrderHandlingRule { get; set; } = new OrderHandlingRule();
	}
}
