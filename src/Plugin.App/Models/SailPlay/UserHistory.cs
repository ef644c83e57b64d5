using System;

namespace Plugin.App.Models.SailPlay
{
	/// <summary>
	/// Баланс баллов гостя
	/// </summary>
	public class ActionsBalance
	{
		/// <summary>
		/// Stored as decimal, so fractional point values are kept.
		/// </summary>
		public decimal Points { get; set; }
	}

	/// <summary>
	/// Покупка из истории гостя
	/// </summary>
	public class OrderHistoryRow
	{
		public string OrderNum { get; set; }

		public DateTime Date { get; set; }

		public decimal Price { get; set; }
	}

	/// <summary>
	/// Изменение баллов гостя
	/// </summary>
	public class PointsHistoryRow
	{
		public string OrderNum { get; set; }

		public DateTime Date { get; set; }

		public decimal Points { get; set; }
	}

	/// <summary>
	/// Привилегия гостя
	/// </summary>
	public class UserPrivilegeItem
	{
		public string Name { get; set; }
	}
}
