// Stand-in for the SailPlay service behind Clients.SailPlay: one in-memory SailPlay (SailPlayStore) that the example
// and tests seed, and the clients, which answer from it with RestSharp responses built in process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace Clients.SailPlay
{
	/// <summary>A SailPlay user as the store keeps it; OriginUserId is the card.</summary>
	public class StoreUser : UserData
	{
		public bool CheckedIn { get; set; }
	}

	public class StorePromocode
	{
		public string Number { get; set; }
		public decimal Percent { get; set; }
		public bool Applicable { get; set; } = true;
		/// <summary>The phone or card of the user the promocode was given to; null for anyone's.</summary>
		public string Owner { get; set; }
		public List<MarketingAction> MarketingActions { get; set; } = new List<MarketingAction>();
	}

	public class StorePurchase : PurchaseHistoryItem
	{
		public StoreUser User { get; set; }
	}

	public class BasketItem
	{
		public string Sku { get; set; }
		public string Name { get; set; }
		public string ParentSku { get; set; }
	}

	/// <summary>The in-memory SailPlay: one department, its users, tags, promocodes, purchases and basket.</summary>
	public static class SailPlayStore
	{
		public static readonly object Sync = new object();
		public static string DepartmentId { get; set; }
		public static string DepartmentKey { get; set; }
		public static string DepartmentPin { get; set; }
		/// <summary>While true, no request is answered.</summary>
		public static bool Offline { get; set; }
		public static decimal AccrualPercent { get; set; }
		public static decimal MaxSpendPercent { get; set; }
		public static List<StoreUser> Users { get; } = new List<StoreUser>();
		public static Dictionary<string, List<string>> TagCategories { get; } = new Dictionary<string, List<string>>();
		public static List<StorePromocode> Promocodes { get; } = new List<StorePromocode>();
		public static List<StorePurchase> Purchases { get; } = new List<StorePurchase>();
		public static List<BasketItem> Categories { get; } = new List<BasketItem>();
		public static List<BasketItem> Products { get; } = new List<BasketItem>();

		static SailPlayStore() => Reset();

		public static void Reset()
		{
			DepartmentId = "1";
			DepartmentKey = "key";
			DepartmentPin = "1111";
			Offline = false;
			AccrualPercent = 5;
			MaxSpendPercent = 50;
			Users.Clear();
			TagCategories.Clear();
			Promocodes.Clear();
			Purchases.Clear();
			Categories.Clear();
			Products.Clear();
		}

		internal static StoreUser FindUser(KeyValuePair<UserIdParam, object> user) =>
			user.Value is null ? null
				: Users.FirstOrDefault(u => (user.Key == UserIdParam.PhoneNumber ? u.Phone : u.OriginUserId) == user.Value.ToString());

		/// <summary>Each position's price after the best coupon that applies, the points to accrue and the most the user may spend.</summary>
		internal static CalcCart Compute(IEnumerable<CartPosition> cart, IEnumerable<string> coupons, StoreUser user)
		{
			var best = Promocodes
				.Where(p => p.Applicable && (p.Owner == null || p.Owner == user?.Phone || p.Owner == user?.OriginUserId))
				.Where(p => coupons?.Contains(p.Number, StringComparer.OrdinalIgnoreCase) ?? false)
				.OrderByDescending(p => p.Percent).FirstOrDefault();
			var positions = cart.Select(p => new CalcPosition
			{
				Price = p.Price * p.Quantity,
				NewPrice = Math.Round(p.Price * p.Quantity * (100 - (best?.Percent ?? 0)) / 100, 2)
			}).ToList();
			var total = positions.Sum(p => p.NewPrice);
			return new CalcCart
			{
				Positions = positions,
				TotalPoints = user == null ? 0 : Math.Floor(total * AccrualPercent / 100),
				TotalDiscountPointsMaxForUser = user == null ? 0 : (double)Math.Min(user.Points, Math.Floor(total * MaxSpendPercent / 100))
			};
		}

		internal static UserData ToUserData(StoreUser u)
		{
			var data = JsonConvert.DeserializeObject<UserData>(JsonConvert.SerializeObject(u));
			data.History = Purchases.Where(p => ReferenceEquals(p.User, u)).Select(p => new PurchaseHistoryItem
				{ OrderNum = p.OrderNum, Date = p.Date, Price = p.Price, PointsAccrued = p.PointsAccrued, PointsSpent = p.PointsSpent }).ToList();
			return data;
		}
	}

	/// <summary>A client of the in-memory SailPlay: each request is checked against the department's credentials.</summary>
	public abstract class SailPlayClient
	{
		private readonly SailPlayConfig _sailPlayConfig;

		protected SailPlayClient(SailPlayConfig sailPlayConfig)
		{
			_sailPlayConfig = sailPlayConfig;
		}

		protected RestResponse<T> Respond<T>(Func<T> answer) where T : BaseResponceContent, new()
		{
			var response = new RestResponse<T>(new RestRequest());
			if (SailPlayStore.Offline)
			{
				response.ResponseStatus = ResponseStatus.Error;
				Log.Warning("SailPlay did not answer {Request}", typeof(T).Name);
				return response;
			}
			lock (SailPlayStore.Sync)
			{
				response.Data = _sailPlayConfig?.StoreDepartmentId == SailPlayStore.DepartmentId
					&& _sailPlayConfig?.StoreDepartmentKey == SailPlayStore.DepartmentKey
					&& _sailPlayConfig?.PinCode == SailPlayStore.DepartmentPin
						? answer()
						: Error<T>("Неверные учетные данные подразделения SailPlay");
			}
			response.StatusCode = HttpStatusCode.OK;
			response.IsSuccessStatusCode = true;
			response.ResponseStatus = ResponseStatus.Completed;
			response.Content = JsonConvert.SerializeObject(response.Data);
			if (response.Data.Status == ResponceStatus.Error)
				Log.Warning("SailPlay answered {Request} with an error: {Message}", typeof(T).Name, response.Data.Message);
			return response;
		}

		protected static T Error<T>(string message) where T : BaseResponceContent, new() =>
			new T { Status = ResponceStatus.Error, Message = message };

		protected RestResponse<T> ForUser<T>(KeyValuePair<UserIdParam, object> user, Func<StoreUser, T> answer) where T : BaseResponceContent, new() =>
			Respond(() => SailPlayStore.FindUser(user) is StoreUser found ? answer(found) : Error<T>("User not found"));
	}

	public class LoginClient : SailPlayClient, ILoginClient
	{
		public LoginClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<LoginResponceContent> Login() =>
			Respond(() => new LoginResponceContent());
	}

	public class PurchaseClient : SailPlayClient, IPurchaseClient
	{
		public PurchaseClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? requestTimeout = null) =>
			Respond(() =>
			{
				var user = SailPlayStore.FindUser(parameters.TryGetValue(CalcParam.ClientCard, out var card)
					? new KeyValuePair<UserIdParam, object>(UserIdParam.CardNumber, card)
					: new KeyValuePair<UserIdParam, object>(UserIdParam.PhoneNumber, parameters.TryGetValue(CalcParam.ClientId, out var phone) ? phone : null));
				return new CalcData
				{
					Cart = SailPlayStore.Compute((IEnumerable<CartPosition>)parameters[CalcParam.Purchase], parameters.TryGetValue(CalcParam.Coupons, out var coupons) ? (string[])coupons : null, user)
				};
			});

		public RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> user) =>
			Respond(() =>
			{
				var orderNum = (string)parameters[CreatePurchaseParam.PurchaseNumber];
				if (SailPlayStore.Purchases.Any(p => p.OrderNum == orderNum))
					return Error<PurchaseResponceContent>("Purchase already exists");
				var storeUser = SailPlayStore.FindUser(user);
				var cart = SailPlayStore.Compute((IEnumerable<CartPosition>)parameters[CreatePurchaseParam.Cart], parameters.TryGetValue(CreatePurchaseParam.Coupons, out var coupons) ? (string[])coupons : null, storeUser);
				var spent = Math.Min(Convert.ToDecimal(parameters.TryGetValue(CreatePurchaseParam.points, out var points) ? points : 0), (decimal)cart.TotalDiscountPointsMaxForUser);
				var purchase = new StorePurchase
				{
					OrderNum = orderNum, Date = DateTime.Now, User = storeUser,
					Price = cart.Positions.Sum(p => p.NewPrice) - spent, PointsAccrued = cart.TotalPoints, PointsSpent = spent
				};
				SailPlayStore.Purchases.Add(purchase);
				if (storeUser != null)
					storeUser.Points += purchase.PointsAccrued - spent;
				return new PurchaseResponceContent();
			});

		public RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum) =>
			Respond(() =>
			{
				var purchase = SailPlayStore.Purchases.FirstOrDefault(p => p.OrderNum == orderNum);
				if (purchase == null)
					return Error<DeletedPurchaseResponceContent>("Purchase not found");
				SailPlayStore.Purchases.Remove(purchase);
				if (purchase.User != null)
					purchase.User.Points += purchase.PointsSpent - purchase.PointsAccrued;
				return new DeletedPurchaseResponceContent();
			});
	}

	public class PromocodeClient : SailPlayClient, IPromocodeClient
	{
		public PromocodeClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user) =>
			Respond(() => Promocodes(p => string.Equals(p.Number, promocode, StringComparison.OrdinalIgnoreCase), SailPlayStore.FindUser(user)));

		public RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> user) =>
			ForUser(user, found => Promocodes(p => p.Owner != null && (p.Owner == found.Phone || p.Owner == found.OriginUserId), found));

		private static PromocodesResponceContent Promocodes(Func<StorePromocode, bool> which, StoreUser user) => new PromocodesResponceContent
		{
			Promocodes = SailPlayStore.Promocodes.Where(which).Select(p => new Promocode
			{
				Number = p.Number,
				CanBeApplied = p.Applicable && (p.Owner == null || p.Owner == user?.Phone || p.Owner == user?.OriginUserId),
				PossibleMarketingAction = p.MarketingActions
			}).ToList()
		};
	}

	public class BasketClient : SailPlayClient, IBasketClient
	{
		public BasketClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<BaseResponceContent> AddCategory(string name, string sku, string parentSku) => Add(SailPlayStore.Categories, name, sku, parentSku);

		public RestResponse<BaseResponceContent> AddProduct(string name, string sku, string categorySku) => Add(SailPlayStore.Products, name, sku, categorySku);

		public RestResponse<BaseResponceContent> EditProduct(string name, string sku, string categorySku) =>
			Respond(() =>
			{
				var product = SailPlayStore.Products.FirstOrDefault(p => p.Sku == sku);
				if (product == null)
					return Error<BaseResponceContent>("Product not found");
				product.Name = name;
				product.ParentSku = categorySku;
				return new BaseResponceContent();
			});

		private RestResponse<BaseResponceContent> Add(List<BasketItem> items, string name, string sku, string parentSku) =>
			Respond(() =>
			{
				if (items.Any(i => i.Sku == sku))
					return Error<BaseResponceContent>($"Item with sku {sku} already exist");
				items.Add(new BasketItem { Name = name, Sku = sku, ParentSku = parentSku });
				return new BaseResponceContent();
			});
	}

	public class UsersClient : SailPlayClient, IUsersClient
	{
		public UsersClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<UserData> Info(KeyValuePair<UserIdParam, object> user) => ForUser(user, SailPlayStore.ToUserData);

		public RestResponse<UserData> Add(string phone, string card) =>
			Respond(() =>
			{
				if (SailPlayStore.Users.Any(u => (phone != null && u.Phone == phone) || (card != null && u.OriginUserId == card)))
					return Error<UserData>("User already exists");
				var user = new StoreUser { Phone = phone, OriginUserId = card };
				SailPlayStore.Users.Add(user);
				return SailPlayStore.ToUserData(user);
			});

		public RestResponse<UserData> Update(KeyValuePair<UserIdParam, object> user, string newCard = null, string birthDate = null,
			string lastName = null, string firstName = null, string middleName = null, Gender? gender = null) =>
			ForUser(user, found =>
			{
				found.OriginUserId = newCard ?? found.OriginUserId;
				found.BirthDate = birthDate ?? found.BirthDate;
				found.LastName = lastName ?? found.LastName;
				found.FirstName = firstName ?? found.FirstName;
				found.MiddleName = middleName ?? found.MiddleName;
				found.Gender = gender ?? found.Gender;
				return SailPlayStore.ToUserData(found);
			});

		public RestResponse<BaseResponceContent> AddTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags) =>
			ForUser(user, found =>
			{
				found.Tags = found.Tags.Union(tags).ToList();
				return new BaseResponceContent();
			});

		public RestResponse<BaseResponceContent> RemoveTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags) =>
			ForUser(user, found =>
			{
				found.Tags = found.Tags.Except(tags).ToList();
				return new BaseResponceContent();
			});

		public RestResponse<BaseResponceContent> StartCheckIn(KeyValuePair<UserIdParam, object> user) => CheckIn(user, true);

		public RestResponse<BaseResponceContent> CancelCheckIn(KeyValuePair<UserIdParam, object> user) => CheckIn(user, false);

		private RestResponse<BaseResponceContent> CheckIn(KeyValuePair<UserIdParam, object> user, bool checkedIn) =>
			ForUser(user, found =>
			{
				found.CheckedIn = checkedIn;
				return new BaseResponceContent();
			});
	}

	public class TagsClient : SailPlayClient, ITagsClient
	{
		public TagsClient(SailPlayConfig sailPlayConfig) : base(sailPlayConfig) { }

		public RestResponse<TagsResponceContent> GetCategoryTags(string categoryName) =>
			Respond(() => SailPlayStore.TagCategories.TryGetValue(categoryName, out var tags)
				? new TagsResponceContent { Tags = tags.ToList() }
				: Error<TagsResponceContent>($"Category {categoryName} not found"));
	}
}
