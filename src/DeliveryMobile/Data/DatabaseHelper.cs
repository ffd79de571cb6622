/*
 * Keeps every reference list, the basket, history, addresses and messages as whole JSON files in a
 * "database" folder under the app's personal folder. Downloaded images are kept as files in a
 * "photo" folder. All disk access goes through Load, Save and Delete under one shared lock.
 * History and addresses are AES-encrypted, and Load also reads files written before encryption was
 * added. CheckDatabase creates the folders and the version marker and should run before the first
 * Save. Menu queries filter groups, products, terminals and actions by region, department and
 * order type through IsAvailable or matching city and department lists. Basket sums are
 * recalculated from the stored product list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace DeliveryMobile
{
	/// <summary>
	/// Локальная база приложения: списки хранятся JSON-файлами в личной папке приложения, изображения - файлами
	/// </summary>
	public static class DatabaseHelper
	{
		/// <summary>
		/// Compared with the number in the "version" file; a different or missing value makes
		/// CheckDatabase report a new database.
		/// </summary>
		private const int DatabaseVersion = 1;

		/// <summary>
		/// One lock is shared by all list files and image files, so a Save never runs while another
		/// thread reads under the lock.
		/// </summary>
		private static readonly object locker = new object();

		/// <summary>
		/// Ignoring reference loops skips any property that points back to an object already being
		/// written, so cyclic object graphs don't throw.
		/// </summary>
		private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

		// Личная папка приложения (на Android - files приложения)
		private static string DataFolder => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

		private static string DatabaseFolder => Path.Combine(DataFolder, "database");

		private static string PhotoFolder => Path.Combine(DataFolder, "photo");

		#region Хранилище

		private static string GetFilePath(string name) => Path.Combine(DatabaseFolder, name + ".json");

		/// <summary>
		/// Чтение списка (объекта) из файла; isCrypt - содержимое зашифровано AesCrypt (старые незашифрованные файлы читаются как есть)
		/// </summary>
		private static T Load<T>(string name, bool isCrypt = false, bool isLock = true)
		{
			string text;
			// Callers pass isLock false for a plain read; the read then doesn't wait for a Save in
			// progress.
			if (isLock)
			{
				lock (locker)
				{
					text = ReadText(name);
				}
			}
			else
			{
				text = ReadText(name);
			}

			// Only text that doesn't start like a JSON array or object is decrypted, so plain
			// files written before encryption still load.
			if (isCrypt && UtilShared.IsNotNull(text) && !text.StartsWith("[") && !text.StartsWith("{"))
				text = AesCrypt.DecryptString(text);

			// A missing or blank file gives default: null for lists and objects, 0 for the version
			// number.
			return UtilShared.IsNull(text) ? default : JsonConvert.DeserializeObject<T>(text, jsonSettings);
		}

		private static string ReadText(string name)
		{
			var path = GetFilePath(name);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		/// <summary>
		/// Запись списка (объекта) в файл целиком: сначала во временный файл, затем замена
		/// </summary>
		private static bool Save<T>(string name, T value, bool isCrypt = false)
		{
			try
			{
				// Serializing and encrypting happen outside the lock, so the lock is held only for
				// the disk write.
				var text = JsonConvert.SerializeObject(value, jsonSettings);
				if (isCrypt)
					text = AesCrypt.EncryptString(text);

				lock (locker)
				{
					Directory.CreateDirectory(DatabaseFolder);
					var path = GetFilePath(name);
					// Only the finished .tmp file is moved over the old one, so a failure during
					// the write leaves the previous file whole.
					File.WriteAllText(path + ".tmp", text);
					File.Move(path + ".tmp", path, true);
				}
				return true;
			}
			catch (Exception ex)
			{
				// Errors are only written to the console and reported as false; callers that
				// ignore the result lose the write silently.
				Console.WriteLine($"DatabaseHelper.Save {name}: {ex.Message}");
				return false;
			}
		}

		private static void Delete(string name)
		{
			lock (locker)
			{
				// File.Delete doesn't throw when the file is missing, so clearing an empty store
				// is harmless.
				File.Delete(GetFilePath(name));
			}
		}

		/// <summary>
		/// A missing file always gives an empty list, never null.
		/// </summary>
		private static List<T> LoadList<T>(string name, bool isCrypt = false, bool isLock = true) => Load<List<T>>(name, isCrypt, isLock) ?? new List<T>();

		/// <summary>
		/// Проверка базы: создает недостающие папки; false - база создана заново (данных еще нет)
		/// </summary>
		public static Task<bool> CheckDatabase()
		{
			return Task.Run(() =>
			{
				lock (locker)
				{
					Directory.CreateDirectory(PhotoFolder);
					Directory.CreateDirectory(DatabaseFolder);
				}

				// The folders are created first, so later Saves and image writes can rely on them.
				// Old data files are not deleted here when the version differs.
				if (Load<int>("version") == DatabaseVersion)
					return true;

				Save("version", DatabaseVersion);
				return false;
			});
		}

		#endregion

		#region Корзина

		public static List<Basket> GetBasketList() => LoadList<Basket>("basket");

		public static Task<List<Basket>> GetBasketListAsync() => Task.Run(GetBasketList);

		/// <summary>
		/// Сохранить корзину (только товарные строки); isClearAll - состав изменен покупателем, отказы от подарков сбрасываются
		/// </summary>
		public static bool SaveBasket(List<Basket> basket, bool isClearAll = true)
		{
			// Only product rows with a product are kept. Free products, up-sales, footers and
			// hints are not stored.
			var list = basket?.Where(b => b.ItemType == BasketItemType.Product && b.Product != null).ToList() ?? new List<Basket>();
			// Rows without an id get a new Guid; this changes the caller's objects too.
			list.Where(b => b.Id == Guid.Empty).ToList().ForEach(b => b.Id = Guid.NewGuid());

			// isClearAll true deletes the list of declined gift products, so those gifts can be
			// offered again.
			if (isClearAll)
				ClearRejectFreeProduct();

			return Save("basket", list);
		}

		public static void ClearBasket()
		{
			// The cached loyalty calculation is deleted along with the basket, so GetOrderLoyality
			// then returns null.
			Delete("basket");
			Delete("orderLoyality");
		}

		/// <summary>
		/// Количество порций в корзине
		/// </summary>
		public static int GetBasketCount() => GetBasketList().Sum(b => b.Count);

		/// <summary>
		/// Сумма корзины
		/// </summary>
		public static decimal GetBasketSum() => GetBasketList().Sum(b => b.Sum);

		/// <summary>
		/// Пересчет сумм корзины по ценам текущего терминала: (цена + модификаторы) * кол-во * шаг веса
		/// </summary>
		public static void UpdateBasketSum()
		{
			var basketList = GetBasketList();
			if (basketList.Count == 0)
				return;

			var productList = LoadList<Product>("product");

			foreach (var item in basketList)
			{
				// A product no longer in the catalog keeps the snapshot stored in the basket row
				// and is still priced from it.
				var product = productList.Find(p => p.Id == item.Product.Id);
				if (product != null)
				{
					// Each row gets its own deep copy. Two rows of the same product with different
					// modifiers would otherwise share one object, and the second ModifierExList
					// would overwrite the first.
					product = JsonConvert.DeserializeObject<Product>(JsonConvert.SerializeObject(product, jsonSettings), jsonSettings);
					product.ModifierExList = item.Product.ModifierExList;
					item.Product = product;
				}

				decimal price = item.Product.GetPriceByTerminal();

				if (item.ModifierList != null)
				{
					foreach (var modifier in item.ModifierList)
					{
						var modifierProduct = productList.Find(p => p.Id == modifier.Id);
						if (modifierProduct != null)
							modifier.Sum = modifierProduct.GetPriceByTerminal() * modifier.Amount;

						price += modifier.Sum;
					}
				}

				// Example: price 300 plus modifiers 50 and 2 × 20 gives 390. With Count 2 and
				// WeightScale 1 the row Sum is 780.
				item.Sum = price * item.Count * item.Product.WeightScale;
			}

			Save("basket", basketList);
		}

		public static List<Guid> GetRejectFreeProduct() => LoadList<Guid>("rejectFreeProduct");

		public static void AddRejectFreeProduct(Guid productId)
		{
			// Adding an id already in the list doesn't rewrite the file.
			var list = GetRejectFreeProduct();
			if (!list.Contains(productId))
			{
				list.Add(productId);
				Save("rejectFreeProduct", list);
			}
		}

		public static void ClearRejectFreeProduct() => Delete("rejectFreeProduct");

		/// <summary>
		/// Последний расчет лояльности заказа; isCheckBasket - только если он сделан для текущего состава корзины
		/// </summary>
		public static OrderLoayality GetOrderLoyality(bool isCheckBasket = false)
		{
			var loyality = Load<OrderLoayality>("orderLoyality");
			if (loyality == null || !isCheckBasket)
				return loyality;

			// Each basket row becomes "productId:quantity" with quantity = Count × WeightScale and
			// up to three decimals. Two portions at scale 0.5 give "id:1", which matches a request
			// item with Amount 1.
			var basketItems = GetBasketList()
				.Select(b => $"{b.Product.Id}:{b.Count * b.Product.WeightScale:0.###}")
				.OrderBy(s => s);
			// Delivery service lines are left out. Items whose IsDeliveryService is null are still
			// compared.
			var requestItems = (loyality.Request?.Order?.Items ?? new List<OrderItem>())
				.Where(i => i.IsDeliveryService != true)
				.Select(i => $"{i.Id}:{i.Amount:0.###}")
				.OrderBy(s => s);

			// Both sides are sorted, so order doesn't matter, but any extra, missing or changed
			// quantity makes the cached calculation stale and null is returned.
			return basketItems.SequenceEqual(requestItems) ? loyality : null;
		}

		public static void SaveOrderLoyality(OrderRequest request, ApiDeliveryWorker.CheckinAndCheckCreateOrderResult result)
		{
			// Request and response are saved as one pair; a new call replaces the previous pair.
			Save("orderLoyality", new OrderLoayality { Request = request, Response = result });
		}

		#endregion

		#region Меню

		/// <summary>
		/// Подходит ли элемент меню под регион и тип заказа (пустые списки - доступно всем)
		/// </summary>
		private static bool IsAvailable(List<string> regionList, List<OrderTypeEnum> orderTypeList, string region, OrderTypeEnum orderType)
		{
			// A blank region or an empty region list passes every region. OrderTypeEnum.None or an
			// empty type list passes every order type.
			return (UtilShared.IsNull(region) || regionList == null || regionList.Count == 0 || regionList.Contains(region))
				&& (orderType == OrderTypeEnum.None || orderTypeList == null || orderTypeList.Count == 0 || orderTypeList.Contains(orderType));
		}

		/// <summary>
		/// Заведения (департаменты) региона
		/// </summary>
		public static List<Group> GetDepartmentList(string region = null)
		{
			// Departments are filtered only by region; order type is not checked.
			return LoadList<Group>("department")
				.Where(d => IsAvailable(d.RegionList, null, region, OrderTypeEnum.None))
				.OrderBy(d => d.Order)
				.ToList();
		}

		public static Task<List<Group>> GetDepartmentListAsync(string region = null) => Task.Run(() => GetDepartmentList(region));

		public static Task<bool> SaveDepartmentListAsync(List<Group> list) => Task.Run(() => Save("department", list ?? new List<Group>()));

		public static List<Group> GetGroupList() => LoadList<Group>("group");

		public static Task<bool> SaveGroupListAsync(List<Group> list) => Task.Run(() => Save("group", list ?? new List<Group>()));

		/// <summary>
		/// Группы меню заведения по региону и типу заказа; hidePrivate - только публичное меню
		/// </summary>
		public static Task<List<Group>> GetGroupListByDepartmentAsync(string region, Guid departmentId, OrderTypeEnum orderType, bool hidePrivate)
		{
			return Task.Run(() => GetGroupListByDepartment(region, departmentId, orderType, hidePrivate));
		}

		private static List<Group> GetGroupListByDepartment(string region, Guid departmentId, OrderTypeEnum orderType, bool hidePrivate)
		{
			// Guid.Empty takes groups of every department. hidePrivate true keeps only groups
			// marked as public menu.
			return GetGroupList()
				.Where(g => (departmentId == Guid.Empty || g.ParentGroup == departmentId)
					&& IsAvailable(g.RegionList, g.OrderTypeList, region, orderType)
					&& (!hidePrivate || g.IsPublicMenu))
				.OrderBy(g => g.Order)
				.ToList();
		}

		/// <summary>
		/// Сохранение блюд: вычисляются модификаторы по умолчанию, вес с ними и признак переключателя
		/// </summary>
		public static Task<bool> SaveProductAsync(List<Product> list)
		{
			return Task.Run(() =>
			{
				list ??= new List<Product>();
				// Grouping first keeps the first product for each id, so duplicate ids in the list
				// don't make ToDictionary throw.
				var productById = list.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

				foreach (var product in list)
				{
					// Plain modifiers and the children of group modifiers are taken together. Only
					// those with a default amount above zero that exist in the catalog count. A
					// null DefaultAmount compares as not above zero.
					var modifiers = (product.Modifiers ?? new List<Modifer>())
						.Concat((product.GroupModifiers ?? new List<Modifer>()).SelectMany(g => g.ChildModifiers ?? new List<Modifer>()))
						.Where(m => m.DefaultAmount > 0 && productById.ContainsKey(m.ModifierId))
						.ToList();

					// Free defaults are left out of the price list, so IsPriceModifier is true
					// only when a default modifier costs something.
					product.ModifierDefaultPriceList = modifiers
						.Where(m => productById[m.ModifierId].Price != 0)
						.Select(m => new Product.ModifierPrice { Count = m.DefaultAmount.Value, Price = productById[m.ModifierId].Price, DifferentPricesOn = productById[m.ModifierId].DifferentPricesOn })
						.ToList();
					product.IsPriceModifier = product.ModifierDefaultPriceList.Count > 0;
					product.DefaultModifierStr = string.Join(", ", modifiers.Select(m => productById[m.ModifierId].Name));
					// Example: weight 0.3 plus a default modifier of weight 0.05 taken twice gives
					// 0.4; times WeightScale 1 times 1000 gives "400 г".
					product.WeightWithModifier = $"{(product.Weight + modifiers.Sum(m => productById[m.ModifierId].Weight * m.DefaultAmount.Value)) * product.WeightScale * 1000:0} г";
					// The switcher flag looks at every group child found in the catalog, whatever
					// its default amount.
					product.WithModifierSwitcher = (product.GroupModifiers ?? new List<Modifer>())
						.SelectMany(g => g.ChildModifiers ?? new List<Modifer>())
						.Any(m => productById.TryGetValue(m.ModifierId, out var p) && p.IsModifierSwitcher);
				}

				// All computed fields are saved with the products, so later reads don't recompute
				// them.
				return Save("product", list);
			});
		}

		public static Product GetProduct(Guid id) => LoadList<Product>("product").Find(p => p.Id == id);

		/// <summary>
		/// A blank code returns null without loading the catalog; otherwise the first product with
		/// that code is returned.
		/// </summary>
		public static Product GetProduct(string code) => UtilShared.IsNull(code) ? null : LoadList<Product>("product").Find(p => p.Code == code);

		public static Task<Product> GetProductAsync(string code) => Task.Run(() => GetProduct(code));

		public static List<Product> GetProductListByGroup(Guid groupId)
		{
			return LoadList<Product>("product")
				.Where(p => p.ParentGroup == groupId)
				.OrderBy(p => p.Order)
				.ToList();
		}

		/// <summary>
		/// Блюда заведения (departmentId = Guid.Empty и region = null - все блюда)
		/// </summary>
		public static Task<List<Product>> GetProductListByDepatmentAsync(string region, Guid departmentId, OrderTypeEnum orderType, bool isIncludedInMenu = false)
		{
			return Task.Run(() => GetProductExListByDepatment(region, departmentId, orderType, isIncludedInMenu).Select(p => p.Product).ToList());
		}

		public static Task<List<ProductEx>> GetProductExListByDepatmentAsync(string region, Guid departmentId, OrderTypeEnum orderType, bool isIncludedInMenu = false)
		{
			return Task.Run(() => GetProductExListByDepatment(region, departmentId, orderType, isIncludedInMenu));
		}

		private static List<ProductEx> GetProductExListByDepatment(string region, Guid departmentId, OrderTypeEnum orderType, bool isIncludedInMenu)
		{
			var productList = LoadList<Product>("product");
			var groupList = GetGroupList();

			// With no region and no department every product is returned in stored order, each
			// with its own group if it is found. Otherwise only products of the department's
			// groups are returned, with private groups included.
			if (UtilShared.IsNull(region) && departmentId == Guid.Empty)
			{
				return productList
					.Where(p => (!isIncludedInMenu || p.IsIncludedInMenu) && IsAvailable(null, p.OrderTypeList, null, orderType))
					.Select(p => GetProductEx(p, groupList.Find(g => g.Id == p.ParentGroup)))
					.ToList();
			}

			// Products come group by group in group order, so a product whose group is filtered
			// out is not returned.
			return GetGroupListByDepartment(region, departmentId, orderType, false).SelectMany(g => GetProductExList(productList, g, orderType, isIncludedInMenu)).ToList();
		}

		/// <summary>
		/// Блюда группы с типом заказа
		/// </summary>
		public static List<ProductEx> GetProductExListByGroup(Guid groupId, OrderTypeEnum orderType)
		{
			var group = GetGroupList().Find(g => g.Id == groupId);
			// An unknown group gives an empty list rather than null.
			if (group == null)
				return new List<ProductEx>();

			return GetProductExList(LoadList<Product>("product"), group, orderType, false);
		}

		private static List<ProductEx> GetProductExList(List<Product> productList, Group group, OrderTypeEnum orderType, bool isIncludedInMenu)
		{
			var list = productList
				.Where(p => p.ParentGroup == group.Id && (!isIncludedInMenu || p.IsIncludedInMenu) && IsAvailable(null, p.OrderTypeList, null, orderType))
				.OrderBy(p => p.Order)
				.Select(p => GetProductEx(p, group))
				.ToList();

			if (list.Count > 0)
				list[0].IsFirstInGroup = true;

			return list;
		}

		private static ProductEx GetProductEx(Product product, Group group)
		{
			// The group data is written onto the product instance itself, which for callers here
			// is a freshly loaded copy.
			if (group != null)
			{
				product.ParentGroupName = group.Name;
				product.ParentGroupOrder = group.Order;
				product.Key = group.Id;
				product.KeyName = group.Name;
			}

			return new ProductEx(product, null) { Group = group, Kind = ProductEx.ItemType.Product };
		}

		/// <summary>
		/// Модификаторы блюда: одиночные и групповые (с дочерними), отмечены модификаторы по умолчанию
		/// </summary>
		public static List<ModifierEx> GetModifierExList(Guid productId)
		{
			var productList = LoadList<Product>("product");
			var product = productList.Find(p => p.Id == productId);
			// An unknown product gives null, while a product without modifiers gives an empty
			// list.
			if (product == null)
				return null;

			var result = new List<ModifierEx>();

			foreach (var m in product.Modifiers ?? new List<Modifer>())
			{
				var modifier = productList.Find(p => p.Id == m.ModifierId);
				// Modifiers missing from the catalog are skipped.
				if (modifier == null)
					continue;

				// A single modifier allowing more than one becomes a counter; otherwise it is a
				// checkbox. It is required when flagged or when its minimum is above zero.
				result.Add(new ModifierEx
				{
					Name = modifier.Name,
					Modifier = modifier,
					Count = m.DefaultAmount ?? 0,
					MaxAmount = m.MaxAmount,
					MinAmount = m.MinAmount,
					Required = m.Required || m.MinAmount > 0,
					Type = m.MaxAmount > 1 ? ModifierType.Count : ModifierType.Check,
					IsChecked = m.DefaultAmount > 0
				});
			}

			var groupList = GetGroupList();

			foreach (var g in product.GroupModifiers ?? new List<Modifer>())
			{
				var groupName = groupList.Find(x => x.Id == g.ModifierId)?.Name;
				var isFirst = true;

				foreach (var m in g.ChildModifiers ?? new List<Modifer>())
				{
					var modifier = productList.Find(p => p.Id == m.ModifierId);
					if (modifier == null)
						continue;

					// The group id is set only on this loaded copy of the modifier product;
					// nothing is saved.
					modifier.GroupId ??= g.ModifierId;

					result.Add(new ModifierEx
					{
						GroupName = groupName,
						GroupId = g.ModifierId,
						IsGroup = true,
						IsFirstInGroup = isFirst,
						Name = modifier.Name,
						Modifier = modifier,
						Count = m.DefaultAmount ?? 0,
						MaxAmount = g.ChildModifiersHaveMinMaxRestrictions ? m.MaxAmount : g.MaxAmount,
						MinAmount = g.MinAmount,
						Required = g.Required || g.MinAmount > 0,
						Type = modifier.IsModifierSwitcher ? ModifierType.Switcher : (g.MaxAmount == 1 ? ModifierType.Radio : ModifierType.Count),
						IsChecked = m.DefaultAmount > 0
					});
					// The flag is cleared only after an entry is added, so a skipped first child
					// doesn't take it.
					isFirst = false;
				}
			}

			return result;
		}

		public static Task<List<ModifierEx>> GetModifierExListAsync(Guid productId) => Task.Run(() => GetModifierExList(productId));

		/// <summary>
		/// Стоп-лист по терминалам; позиция с пустым терминалом (вся сеть) относится к каждому из них
		/// </summary>
		public static List<StopListItem> GetStopListByTerminal(List<Guid> terminalIds = null)
		{
			var stopList = LoadList<StopListItem>("stopList");
			// Without terminal ids the stored list is returned as is, including network-wide
			// entries with an empty terminal.
			if (terminalIds == null)
				return stopList;

			// Example: a network-wide entry with terminals A and B becomes two entries, one for A
			// and one for B, with the same product and balance. Entries of other terminals are
			// dropped. An empty id list gives an empty result.
			return stopList
				.SelectMany(s => s.TerminalId == Guid.Empty
					? terminalIds.Select(t => new StopListItem { TerminalId = t, ProductId = s.ProductId, Balance = s.Balance })
					: terminalIds.Contains(s.TerminalId) ? new[] { s } : Enumerable.Empty<StopListItem>())
				.ToList();
		}

		public static bool SaveStopList(List<StopListItem> list) => Save("stopList", list ?? new List<StopListItem>());

		#endregion

		#region Справочники

		public static List<City> GetCityList(string region = null)
		{
			// A blank region returns all cities.
			return LoadList<City>("city")
				.Where(c => UtilShared.IsNull(region) || c.Region == region)
				.ToList();
		}

		public static Task<List<City>> GetCityListAsync(string region = null) => Task.Run(() => GetCityList(region));

		public static bool SaveCityList(List<City> list) => Save("city", list ?? new List<City>());

		public static Task<List<Street>> GetStreetListByCityAsync(Guid cityId)
		{
			// Streets of every entry for the city are merged and sorted by name; an unknown city
			// gives an empty list.
			return Task.Run(() => LoadList<CityStreet>("street")
				.Where(c => c.CityId == cityId)
				.SelectMany(c => c.StreetList ?? new List<Street>())
				.OrderBy(s => s.Name)
				.ToList());
		}

		public static bool SaveStreetList(List<CityStreet> list) => Save("street", list ?? new List<CityStreet>());

		/// <summary>
		/// Терминалы региона (по городам) и заведения
		/// </summary>
		public static List<DeliveryTerminal> GetTerminalList(string region = null, Guid? departmentId = null)
		{
			// If a region is given but has no cities, the list is empty, and only terminals
			// without a city list pass.
			var cityIdList = UtilShared.IsNull(region) ? null : GetCityList(region).Select(c => c.Id).ToList();

			return LoadList<DeliveryTerminal>("terminal")
				.Where(t => (cityIdList == null || t.CityIdList == null || t.CityIdList.Count == 0 || t.CityIdList.Intersect(cityIdList).Any())
					&& (departmentId == null || departmentId == Guid.Empty || t.DepartmentIdList == null || t.DepartmentIdList.Count == 0 || t.DepartmentIdList.Contains(departmentId.Value)))
				.ToList();
		}

		public static Task<List<DeliveryTerminal>> GetTerminalListAsync(string region = null, Guid? departmentId = null) => Task.Run(() => GetTerminalList(region, departmentId));

		public static bool SaveTerminalList(List<DeliveryTerminal> list) => Save("terminal", list ?? new List<DeliveryTerminal>());

		public static OrganizationInfo GetOrganization() => Load<OrganizationInfo>("organization");

		/// <summary>
		/// A null info returns false and leaves the stored organization as it was.
		/// </summary>
		public static bool SaveOrganization(OrganizationInfo info) => info != null && Save("organization", info);

		public static List<PaymentType> GetPaymentTypeList() => LoadList<PaymentType>("paymentType");

		public static bool SavePaymentTypeList(List<PaymentType> list) => Save("paymentType", list ?? new List<PaymentType>());

		public static Task<List<DeliveryInterval>> GetDeliveryIntervalListAsync() => Task.Run(() => LoadList<DeliveryInterval>("deliveryInterval"));

		public static bool SaveDeliveryIntervalList(List<DeliveryInterval> list) => Save("deliveryInterval", list ?? new List<DeliveryInterval>());

		public static List<MarketingAction> GetActionList() => LoadList<MarketingAction>("action");

		/// <summary>
		/// Акции региона (по городам) и заведения
		/// </summary>
		public static Task<List<MarketingAction>> GetActionListAsync(string region, Guid departmentId)
		{
			return Task.Run(() =>
			{
				// Uses the same city and department rules as GetTerminalList; an empty department
				// Guid passes every action.
				var cityIdList = UtilShared.IsNull(region) ? null : GetCityList(region).Select(c => c.Id).ToList();

				return GetActionList()
					.Where(a => (cityIdList == null || a.CityIdList == null || a.CityIdList.Count == 0 || a.CityIdList.Intersect(cityIdList).Any())
						&& (departmentId == Guid.Empty || a.DepartmentIdList == null || a.DepartmentIdList.Count == 0 || a.DepartmentIdList.Contains(departmentId)))
					.ToList();
			});
		}

		public static bool SaveActionList(List<MarketingAction> list) => Save("action", list ?? new List<MarketingAction>());

		#endregion

		#region История, адреса, сообщения

		/// <summary>
		/// История заказов (зашифрована); isLock - чтение под блокировкой записи, для последующего изменения и сохранения
		/// </summary>
		public static List<History> GetHistoryList(bool isLock = false)
		{
			return LoadList<History>("history", true, isLock);
		}

		public static Task<List<History>> GetHistoryListAsync() => Task.Run(() => GetHistoryList());

		public static Task<History> GetHistoryAsync(Guid orderId) => Task.Run(() => GetHistoryList().Find(h => h.OrderId == orderId));

		/// <summary>
		/// Only order entries are written; entries of any other kind are dropped from the file.
		/// </summary>
		public static void SaveHistoryList(List<History> list) => Save("history", (list ?? new List<History>()).Where(h => h.Kind == History.HistoryKind.Order).ToList(), true);

		public static void DeleteHistory() => Delete("history");

		/// <summary>
		/// Шифрование адресов и истории, сохраненных до появления шифрования
		/// </summary>
		public static void AddressAndHistoryEncrypt()
		{
			// Load with isCrypt reads both plain and encrypted content, so either way the data is
			// written back encrypted.
			Save("address", LoadList<Address>("address", true), true);
			Save("history", LoadList<History>("history", true), true);
		}

		/// <summary>
		/// Адреса (зашифрованы); isLock - чтение под блокировкой записи, для последующего изменения и сохранения
		/// </summary>
		public static List<Address> GetAddressList(bool isLock = false) => LoadList<Address>("address", true, isLock);

		public static Task<List<Address>> GetAddressListAsync() => Task.Run(() => GetAddressList());

		public static Address GetAddress(Guid id) => GetAddressList().Find(a => a.LocalId == id);

		public static void SaveAddressList(List<Address> list)
		{
			list ??= new List<Address>();
			// Addresses without a local id get a new one before saving; GetAddress looks addresses
			// up by it.
			list.Where(a => a.LocalId == null).ToList().ForEach(a => a.LocalId = Guid.NewGuid());
			Save("address", list, true);
		}

		public static void DeleteAddressList() => Delete("address");

		/// <summary>
		/// Messages are returned newest first.
		/// </summary>
		public static Task<List<Message>> GetMessageListAsync() => Task.Run(() => LoadList<Message>("message").OrderByDescending(m => m.Date).ToList());

		public static Task AddMessageAsync(Message message)
		{
			return Task.Run(() =>
			{
				// The whole read, replace and write runs under the lock. The nested lock inside
				// Load and Save is taken again by the same thread, which Monitor allows.
				lock (locker)
				{
					// закрепляем идентификатор сообщения, пришедшего без него
					message.Id = message.Id;

					var list = LoadList<Message>("message");
					// A message with the same id replaces the stored one instead of being added
					// twice.
					list.RemoveAll(m => m.Id == message.Id);
					list.Add(message);
					Save("message", list);
				}
			});
		}

		public static void SaveMessageList(List<Message> list) => Save("message", list ?? new List<Message>());

		#endregion

		#region Изображения

		/// <summary>
		/// Файл изображения: вид (или владелец) и идентификатор изображения; null - изображения нет
		/// </summary>
		public static string GetPhotoFileName(string kind, Guid id, int size)
		{
			// An empty id or a blank kind means no image. Otherwise the path is "kind_id" in the
			// photo folder, with no extension.
			if (id == Guid.Empty || UtilShared.IsNull(kind))
				return null;

			return Path.Combine(PhotoFolder, $"{kind}_{id}");
		}

		/// <summary>
		/// For product images this gives "productId_imageId", the form DeleteOldPhoto takes apart.
		/// </summary>
		public static string GetPhotoFileName(Guid productId, Guid imageId, int size = 0) => GetPhotoFileName(productId.ToString(), imageId, size);

		/// <summary>
		/// An empty file counts as missing, so a broken download is fetched again.
		/// </summary>
		public static bool CheckPhoto(string fileName) => UtilShared.IsNotNull(fileName) && File.Exists(fileName) && new FileInfo(fileName).Length > 0;

		public static bool CheckPhoto(string kind, Guid id) => CheckPhoto(GetPhotoFileName(kind, id, 0));

		/// <summary>
		/// Сохранить загруженное изображение: уменьшается до size (или maxSize) по ширине, isPng - без потери качества (логотипы)
		/// </summary>
		public static void AddImage(string kind, Guid id, string url, string uploadDate, byte[] data, int size, bool isPng, int maxSize)
		{
			SaveImage(kind, id, data, size, isPng, maxSize);
		}

		public static Task<Bitmap> AddImageAsync(string kind, Guid id, string url, string uploadDate, byte[] data, int size, bool isPng)
		{
			return Task.Run(() => SaveImage(kind, id, data, size, isPng, 0));
		}

		private static Bitmap SaveImage(string kind, Guid id, byte[] data, int size, bool isPng, int maxSize)
		{
			var fileName = GetPhotoFileName(kind, id, size);
			var bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
			// Data that can't be decoded, or that has no file name, returns null and writes
			// nothing.
			if (fileName == null || bitmap == null)
				return null;

			// maxSize, when positive, replaces size. Images are only ever scaled down, keeping
			// proportions: 1200×800 at width 600 becomes 600×400.
			var width = maxSize > 0 ? maxSize : size;
			if (width > 0 && bitmap.Width > width)
				bitmap = Bitmap.CreateScaledBitmap(bitmap, width, bitmap.Height * width / bitmap.Width, true);

			lock (locker)
			{
				Directory.CreateDirectory(PhotoFolder);
				using (var stream = File.Create(fileName))
				{
					// JPEG is written at quality 90; PNG ignores the quality value.
					bitmap.Compress(isPng ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg, 90, stream);
				}
			}

			// The returned bitmap is the scaled one that was saved.
			return bitmap;
		}

		/// <summary>
		/// Изображение из файла, уменьшенное до size по ширине
		/// </summary>
		public static Bitmap GetPhoto(string fileName, int size)
		{
			if (!CheckPhoto(fileName))
				return null;

			var bitmap = BitmapFactory.DecodeFile(fileName);
			// Downscaling keeps proportions with integer height; a size of 0 or less returns the
			// stored size.
			if (bitmap != null && size > 0 && bitmap.Width > size)
				bitmap = Bitmap.CreateScaledBitmap(bitmap, size, bitmap.Height * size / bitmap.Width, true);

			return bitmap;
		}

		private static List<string> GetPhotoFileList(string kind = null)
		{
			if (!Directory.Exists(PhotoFolder))
				return new List<string>();

			// The "kind_" prefix pattern limits a search to one kind; a missing photo folder gives
			// an empty list.
			return Directory.GetFiles(PhotoFolder, kind == null ? "*" : kind + "_*").ToList();
		}

		/// <summary>
		/// Удалить все изображения вида
		/// </summary>
		public static void DeletePhoto(string name)
		{
			lock (locker)
			{
				// Deletes every file named with this prefix, whatever the image id.
				GetPhotoFileList(name).ForEach(File.Delete);
			}
		}

		/// <summary>
		/// Удалить изображения вида, кроме перечисленных
		/// </summary>
		public static void DeletePhotoAsync(string kind, List<string> keepIds)
		{
			// Runs in the background without being awaited. A file is kept only if its name is
			// exactly "kind_id" for one of the listed ids.
			Task.Run(() =>
			{
				lock (locker)
				{
					GetPhotoFileList(kind)
						.Where(f => !keepIds.Any(id => Path.GetFileName(f) == $"{kind}_{id}"))
						.ToList()
						.ForEach(File.Delete);
				}
			});
		}

		/// <summary>
		/// Удалить изображения блюд, которые сменились или которых больше нет в меню
		/// </summary>
		public static void DeleteOldPhoto(List<KeyValuePair<Guid, Guid>> keepProductImageIds)
		{
			var productIdList = LoadList<Product>("product").Select(p => p.Id.ToString()).ToHashSet();
			var keep = keepProductImageIds.Select(k => $"{k.Key}_{k.Value}").ToHashSet();

			lock (locker)
			{
				GetPhotoFileList()
					.Select(Path.GetFileName)
					.Where(f => f.Length > 37 && productIdList.Contains(f.Substring(0, 36)) && !keep.Contains(f))
					.ToList()
					.ForEach(f => File.Delete(Path.Combine(PhotoFolder, f)));
			}
		}

		public static void DeleteAllPhoto()
		{
			lock (locker)
			{
				// Removes every image of every kind.
				GetPhotoFileList().ForEach(File.Delete);
			}
		}

		/// <summary>
		/// Есть ли испорченные (пустые или нечитаемые) изображения
		/// </summary>
		public static bool IsBadPhotoExist()
		{
			// Each file is decoded in full; any empty or undecodable file makes the result true.
			return GetPhotoFileList().Any(f => new FileInfo(f).Length == 0 || BitmapFactory.DecodeFile(f) == null);
		}

		#endregion
	}
}
