/*
 * Shows a product search screen: it loads the department's product list from the local database,
 * filters it as the user types, and shows the matches in a list whose rows can open a product page
 * or add the product to the basket. LoadProductListAsync fills productExList once. Each text
 * change rebuilds searchList and a new adapter from it, and ListAnalise switches between the list
 * and the empty label. searchList is shared by the item click, the product page launch, the
 * position restored on return and the image refresh. Product image updates from AppDelegate.Sender
 * are applied at once while the form is visible and queued otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using static DeliveryMobile.Extension;
using static DeliveryMobile.TabHostForm;
using static DeliveryMobile.TabHostForm.UpdateImageProgress;
namespace DeliveryMobile
{
	[Activity(Label = "Поиск блюд", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class ProductSearchForm : Activity
	{
		/// <summary>
		/// Full product list after menu, terminal and stop-list filtering; stays null until
		/// LoadProductListAsync finishes, and search does nothing before then.
		/// </summary>
		private List<ProductEx> productExList;
		/// <summary>
		/// Current matches shown in lvProduct; null when the query is shorter than two characters.
		/// Positions passed to the product page index into this list.
		/// </summary>
		private List<ProductEx> searchList;
		/// <summary>
		/// Product image updates received while the form was not visible, applied by
		/// UpdateResumeImageList.
		/// </summary>
		private List<UpdateImageProgress> updateImageList = new List<UpdateImageProgress>();

		private ListView lvProduct;
		private TextView lblEmptyList;
        private EditText eSearch;
        private ImageView pbRefresh;
        private ImageView btnClear;

        protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.ProductSearch);
            
			if (Util.IsLight(AppColor.StatusBarBG))
			{
                //Меняем иконки состояния на темные
                if ((int)Build.VERSION.SdkInt > 23)
				{
					this.Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible | (StatusBarVisibility)SystemUiFlags.LightStatusBar;
				}
				else
				{
					Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
				}
			}

			// When the form is hosted inside an activity group, Parent is set, and the second
			// ShowProductForm overload starts child activities through it.
			context = Parent ?? this;
			Util.UtilContext = this;
            configExternal = AppConfig.External;

            var btnBack = FindViewById<ImageView>(Resource.Id.btnBack);
            var lblSearchEmpty = FindViewById<RelativeLayout>(Resource.Id.lblSearchEmpty);
            eSearch = FindViewById<EditText>(Resource.Id.eSearch);
            lvProduct = FindViewById<ListView>(Resource.Id.lvProduct);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            btnClear = FindViewById<ImageView>(Resource.Id.btnClear);

            Extension.SetColor(pbRefresh, AppColor.FormTextListView);

            Util.SetTextFont(eSearch, lblEmptyList);

            if (AppConfig.CaptionImageBG)
			{
				FindViewById<ImageView>(Resource.Id.imgToolBarLogo).Visibility = ViewStates.Visible;
			}

			lblSearchEmpty.Click += delegate
            {
                Util.HideKeyboard(this);
            };

			eSearch.Hint = "Поиск...";
            lblEmptyList.Text = "Список блюд пуст";

			var density = ApplicationContext.Resources.DisplayMetrics.Density;

			// Not awaited, so the listeners below are attached while the product list is still
			// loading.
			LoadProductListAsync();

			btnBack.Click += (sender, e) => CloseForm();
            eSearch.TextChanged += eSearch_TextChanged;
            // Clearing the text raises TextChanged, which resets searchList and hides the list.
            btnClear.Click += (sender, e) => { eSearch.Text = string.Empty; };

            // Runs before self is set, so the form receives image updates from this point on.
            SubscribeEvent();

            self = this;            
        }
		
        private void eSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Queries of zero or one character show no results rather than matching nearly
            // everything.
            if (string.IsNullOrEmpty(eSearch.Text) || eSearch.Text.Length < 2)
            {
                searchList = null;
                ListAnalise();
                return;
            }

            if (productExList == null)
                return;

            // Name matches come first, then description-only matches; Union drops an item that
            // matches both, because both sequences hold the same objects. Matching ignores case by
            // lowering both sides.
            searchList = productExList.Where(x => UtilShared.IsNotNull(x.Product.Name) && x.Product.Name.ToLower()
                .Contains(eSearch.Text.ToLower()))
                .Union(productExList.Where(x => UtilShared.IsNotNull(x.Product.Description) && x.Product.Description.ToLower()
                .Contains(eSearch.Text.ToLower()))).ToList();

            // Each item is flagged as first in its group when its ParentGroupName differs from the
            // previous item's; the first item is compared with this starting value. Example:
            // groups A, A, B give true, false, true.
            string productParentGroupName = "string.Empty";

            foreach (var productEx in searchList)
            {
                if (productEx.Product.ParentGroupName != productParentGroupName)
                {
                    productEx.IsFirstInGroup = true;
                }
                else
                {
                    productEx.IsFirstInGroup = false;
                }

                productParentGroupName = productEx.Product.ParentGroupName;
            }

            if (lvProduct.Adapter != null)
            {
                ((ProductListAdapter)lvProduct.Adapter).OnBasketClick -= AddBasket;
                lvProduct.Adapter = null;
            }

            // -1 for both sizes is passed to the adapter when the photo is not stretched to full
            // width.
            int photoWidth = -1;
            int photoHeight = -1;

            if (AppConfig.ListItemPhotoWidthFullScreen)
            {
                float density = Resources.DisplayMetrics.Density;
                // Screen width minus both margins converted to pixels. Example: 1080 px wide,
                // margins 8 and 8, density 2.75 gives 1080 - 44 = 1036, and an aspect of 2 gives a
                // height of 518.
                photoWidth = (int)(Resources.DisplayMetrics.WidthPixels - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * density);
                photoHeight = (int)(photoWidth / AppConfig.ListItemPhotoAspect);
            }

            lvProduct.Adapter = new ProductListAdapter(this, searchList, AppConfig.AppType == "befit", false, false, photoWidth, photoHeight);
            ((ProductListAdapter)lvProduct.Adapter).OnBasketClick += AddBasket;

            ListAnalise();

            eSearch.RequestFocus();
        }

		async void LoadProductListAsync()
		{
			pbRefresh.StartProgressBar();

			lblEmptyList.Visibility = ViewStates.Gone;
			lvProduct.Visibility = ViewStates.Gone;

            // Resets any earlier query; the TextChanged handler runs with an empty string and
            // clears searchList.
            eSearch.Text = string.Empty;
            btnClear.Visibility = ViewStates.Gone;

            // Loads without the menu flag filter; the next statement applies IsIncludedInMenu
            // together with the terminal restrictions.
            productExList = await DatabaseHelper.GetProductExListByDepatmentAsync(AppSettings.Region, AppSettings.DepartmentIdActive, AppSettings.OrderTypeActive, isIncludedInMenu: false);

			var terminalIdList = AppSettings.TerminalIdActiveList;
			// Holds one entry per stop-list record with a zero or negative balance, so a product
			// stopped on several terminals appears several times.
			var stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList).Where(s => s.Balance <= 0).Select(s => s.ProductId).ToList();
			// Keeps a menu product when no terminals are active, when it has no prohibition list,
			// or when at least one active terminal is missing from that list. Example: active {A,
			// B} and prohibited {A} leave B, so the product stays.
			productExList = productExList?.Where(p => p.Product.IsIncludedInMenu
				&& (terminalIdList == null || p.Product.ProhibitedToSaleOn == null
					|| terminalIdList.Except(p.Product.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any()))
				.ToList();

			if (stopList != null && stopList.Any() && terminalIdList != null && terminalIdList.Any())
			{
				if (AppConfig.External.ProductInStopListVisible)
				{
					productExList?.ForEach(productEx =>
					{
						// A product counts as unavailable only when it is stopped on at least as
						// many entries as there are active terminals. Example: 2 terminals and 2
						// stop entries mark it; 1 entry leaves it available.
						if (productEx is { Product: not null } && stopList.Count(s => s == productEx.Product.Id) >= terminalIdList.Count())
						{
							productEx.Product.Unavailable = true;
						}
					});
				}
				else
				{
					// Same rule as above, but the fully stopped products are removed instead of
					// being marked.
					productExList = productExList?.Where(p => stopList.Count(s => s == p.Product.Id) < terminalIdList.Count())
						.ToList();
				}
			}

			productExList?.ForEach(productEx =>
			{
				if (productEx is { Product: not null })
				{
					// Refreshes the terminal-specific price and default modifier sum that
					// AddBasketAsync reads later through GetPriceByTerminal and
					// GetModifierDefaultSumByTerminal.
					productEx.Product.PriceByTerminalUpdate();
					productEx.Product.ModifierDefaultSumByTerminalUpdate();
				}
			});

			// Removing before adding keeps a single ItemClick handler if the list is loaded again.
			lvProduct.ItemClick -= listView_ItemClick;
			lvProduct.ItemClick += listView_ItemClick;

			pbRefresh.StopProgressBar();

			eSearch.RequestFocus();
			Util.ShowKeyboard(this);

            ListAnalise();
		}
        
        private void ListAnalise()
        {
            // The list is visible only when there are matches and the query has at least two
            // characters; otherwise the empty label is shown.
            if (searchList == null || searchList.Count == 0 || UtilShared.IsNull(eSearch.Text) || eSearch.Text.Length < 2)
            {
                lblEmptyList.Visibility = ViewStates.Visible;
                lvProduct.Visibility = ViewStates.Gone;
            }
            else
            {
                lblEmptyList.Visibility = ViewStates.Gone;
                lvProduct.Visibility = ViewStates.Visible;

            }

            btnClear.Visibility = string.IsNullOrEmpty(eSearch.Text) || eSearch.Text.Length < 2 ? ViewStates.Gone : ViewStates.Visible;

            // With the clear button hidden (query too short) the label asks the user to set search
            // terms; otherwise it says the dish list is empty.
            lblEmptyList.Text = btnClear.Visibility == ViewStates.Gone ? "Определите условия поиска" : "Список блюд пуст";
        }

        protected void listView_ItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
		{
			if (((ProductListAdapter)lvProduct.Adapter) == null || ((ProductListAdapter)lvProduct.Adapter).Count == 0)
				return;

			ShowProductForm(e.Position);
		}

		private Activity context;
		private bool isChildFormVisible = false;
		public static ProductSearchForm self;
		private bool isFormVisible;
		private bool isUpdateImage;
		private ConfigExternal configExternal;

		private void ShowProductForm(int position)
		{
			Util.HideKeyboard(this);

			// isChildFormVisible blocks a second launch from a quick double tap; OnResume resets
			// it.
			if (isChildFormVisible || searchList == null || searchList.Count == 0 || position >= searchList.Count)
				return;

			isChildFormVisible = true;

			Intent intent = new Intent(context, typeof(ProductPageForm));
			// The whole current result list is handed over through shared storage, and
			// paramPosition indexes into it.
			Util.SetSharedValue(name: "paramProductList", UtilShared.Serialized(searchList.Select(x => x.Product)));
			intent.PutExtra("paramPosition", position);
			intent.PutExtra("paramProductId", searchList[position].Product.Id.ToString());
			intent.PutExtra("paramIsFromBasket", false);
			intent.PutExtra("paramCount", 1);

			// Request code 1 is the one OnActivityResult handles to scroll back to the viewed
			// product.
			StartActivityForResult(intent, requestCode: 1, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.fade_in, Resource.Animation.fade_out).ToBundle());
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (requestCode == 1)
			{
				if (data == null)
					return;

				// The product page returns the position of the last product it showed, within the
				// list it was given.
				int parameter = data.GetIntExtra("paramPosition", -1);

				if (parameter < 0)
					return;

				if (lvProduct == null || lvProduct.Adapter == null || searchList == null || 
                    parameter < 0 || searchList.Count < parameter)
					return;

                int position = parameter;
                int scrollPosition = -1;

                // For a jump of more than ten rows the list first moves to ten rows short of the
                // target, so the smooth scroll below covers at most about ten rows. Example:
                // target 40 with first visible 5 selects row 30.
                if (position - lvProduct.FirstVisiblePosition > 10)
                {
                    scrollPosition = position - 10;
                }
                else if (lvProduct.FirstVisiblePosition - position > 10)
                {
                    scrollPosition = position + 10;
                }

                if (scrollPosition >= 0)
                {
                    lvProduct.SetSelection(scrollPosition);
                }

                // Aligns the row just under its top margin in pixels. Example: margin 8 at density
                // 2.75 gives 22, minus 1 gives 21.
                int top = Convert.ToInt16(Math.Truncate(AppConfig.ListItemMarginTop * ApplicationContext.Resources.DisplayMetrics.Density)) - 1;

                ProductListForm.DeterminedScrollTo(lvProduct, position, top, 0);
            }
		}

        private async void AddBasket(Product product, int position)
		{
			// Products that need modifier choices, or that must be opened before purchase, go to
			// the product page instead of the basket.
			if (product.WithModifierSwitcher || product.OpenCardBeforeBasket)
			{
                ShowProductForm(product, position);
				return;
			}

			await AddBasketAsync(product);
		}
		
		private async Task AddBasketAsync(Product product)
		{
			List<OrderItemModifier> orderItemModifierList = null;

			// Reloads the product's modifiers and copies every one marked IsChecked into the order
			// line; the list stays null when none are checked.
			product.ModifierExList = await DatabaseHelper.GetModifierExListAsync(product.Id);

			if (product.ModifierExList != null && product.ModifierExList.Count > 0)
			{
				foreach (var modifierEx in product.ModifierExList)
				{
					if (modifierEx.IsChecked)
					{
						var modifier = new OrderItemModifier()
						{
							Id = modifierEx.Modifier.Id,
							Name = modifierEx.Modifier.Name,
							Category = modifierEx.Modifier.Category,
							Code = modifierEx.Modifier.Code,
						};

						var amount = Convert.ToDouble(modifierEx.Count);
						modifier.Amount = Convert.ToDecimal(amount);

						if (modifierEx.IsGroup)
						{
							modifier.GroupId = new Guid(modifierEx.Modifier.GroupId.ToString());
							modifier.GroupName = modifierEx.GroupName;
						}

						if (orderItemModifierList == null)
							orderItemModifierList = new List<OrderItemModifier>();

						orderItemModifierList.Add(modifier);
					}
				}
			}

			List<Basket> basketList = DatabaseHelper.GetBasketList();
			int exceptItemIndex = -1;
			
			// Excise products are never merged with an existing line, so each add creates a new
			// basket entry.
			if (!product.IsExcise)
            {
                if (orderItemModifierList == null)
                {
                    exceptItemIndex = basketList.FindIndex(x => x.Product != null && x.Product.Id == product.Id && x.ModifierList == null);
                }
                else
                {
                    // Candidates are lines of the same product with the same number of modifiers;
                    // modifiers are then compared index by index, so the same set in a different
                    // order counts as a different line.
                    List<Basket> findAllResult = basketList.FindAll(x => x.Product != null && x.Product.Id == product.Id && x.ModifierList != null && x.ModifierList.Count == orderItemModifierList.Count);

                    foreach (var checkItem in findAllResult)
                    {
                        bool isEqual = true;

                        for (int i = 0; i <= checkItem.ModifierList.Count - 1; i++)
                        {
                            if (checkItem.ModifierList[i].Amount != orderItemModifierList[i].Amount
                                || checkItem.ModifierList[i].GroupId != orderItemModifierList[i].GroupId
                                || checkItem.ModifierList[i].GroupName != orderItemModifierList[i].GroupName
                                || checkItem.ModifierList[i].Id != orderItemModifierList[i].Id
                                || checkItem.ModifierList[i].Name != orderItemModifierList[i].Name)
                            {
                                isEqual = false;
                                break;
                            }
                        }

                        if (isEqual)
                        {
                            exceptItemIndex = basketList.FindIndex(x => x.Id == checkItem.Id);
                            break;
                        }
                    }
                }
            }

            // Unit price for one item: terminal price, plus the default modifier sum when
            // IsPriceModifier is set, scaled by WeightScale.
            decimal price = (product.GetPriceByTerminal() 
				+ (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : 0)) * product.WeightScale;

			if (exceptItemIndex < 0)
            {
                basketList.Add(new Basket()
                {
                    Order = basketList.Count,
                    Product = product,
                    Count = 1,
                    Sum = price,
                    ModifierList = orderItemModifierList
                });
            }
            else
            {
                // Merging adds one unit and recomputes the sum from the unit price. Example: a
                // line at 2 with unit price 250 becomes 3 and 750.
                basketList[exceptItemIndex].Count++;
                basketList[exceptItemIndex].Sum = price * basketList[exceptItemIndex].Count;
                basketList[exceptItemIndex].ModifierList = orderItemModifierList;
            }

            var maxCountInOrder = product.MaxCountInOrder;

            // The limit is checked over all lines of this product after the add; when it is
            // exceeded the method returns before SaveBasket, so the stored basket stays unchanged.
            if (maxCountInOrder > 0 && basketList?.Where(b => b.Product != null && b.Product.Id == product.Id)
                ?.Sum(b => b.Count) > maxCountInOrder)
            {
                Util.ToastShow($"Максимальное количество {maxCountInOrder} шт", ToastLength.Short, context);
                return;
            }


            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListAddBasket)
            {
                Metrica.EventAddBasket(AppSettings.OwnerPhoneFull, product.Name, price);
            }

            // isClearAll false asks SaveBasket not to clear everything first. The basket-change
            // event is raised only after a successful save.
            if (!DatabaseHelper.SaveBasket(basketList, isClearAll: false))
			{
				Util.ToastShow("Не удалось добавить товар в корзину", ToastLength.Long, this);
				return;
			}

			Util.ToastShow($"{product.Name} добавлен в корзину", ToastLength.Short, this);
			
			this.RaiseEventChangeBasket(basketList);
		}

		private void ShowProductForm(Product product, int position)
		{
			Intent intentProduct;
			// A null product returns without starting anything.
			if (product != null)
			{
				intentProduct = new Intent(context, typeof(ProductPageForm));
				//Передача списка чтобы ProductForm не читал с диска
				Util.SetSharedValue(name: "paramProductList", UtilShared.Serialized(searchList.Select(x => x.Product)));
				intentProduct.PutExtra("paramPosition", position);
				intentProduct.PutExtra("paramProductId", product.Id.ToString());
				intentProduct.PutExtra("paramIsFromBasket", false);
				intentProduct.PutExtra("paramCount", 1);
			}
			else
			{
				return;
			}

			Android.OS.Bundle activityOptionsBundle = null;
			// The fade animation bundle is passed only above API 21; otherwise null is used.
			if ((int)Build.VERSION.SdkInt > 21)
				activityOptionsBundle = Android.App.ActivityOptions.MakeCustomAnimation(context, Resource.Animation.fade_in, Resource.Animation.fade_out).ToBundle();

			context.StartActivityForResult(intentProduct, requestCode: 1, activityOptionsBundle);
		}

		public void UpdateImage(Guid productId, string fileName, KindImage kind)
		{
			if (searchList != null && searchList.Count > 0)
			{
				var position = searchList.FindIndex(x => x.Product != null && x.Product.Id == productId);

				if (position >= 0)
				{
					// GetChildAt takes an index among the visible rows, so a product scrolled out
					// of view returns null and is skipped.
					var child = lvProduct.GetChildAt(position - lvProduct.FirstVisiblePosition);

					if (child == null)
					{
						return;
					}

					if (kind == KindImage.Sticker)
					{
						var imgSticker = child.FindViewById<ImageView>(Resource.Id.imgSticker);
						// Sticker updates redraw only the sticker; a product image update also
						// redraws the sticker when the product has one.
						ProductListAdapter.LoadSticker(imgSticker, DatabaseHelper.GetPhotoFileName("stickerList", searchList[position].Product.StickerImageId, 0));
					}
					else
					{
						var imgProduct = child.FindViewById<ImageView>(Resource.Id.imgProduct);
						ProductListAdapter.LoadImage(imgProduct, fileName, -1, -1);

						if (searchList[position].Product.IsStickerImageExist)
						{
							var imgSticker = child.FindViewById<ImageView>(Resource.Id.imgSticker);
							ProductListAdapter.LoadSticker(imgSticker, DatabaseHelper.GetPhotoFileName("stickerList", searchList[position].Product.StickerImageId, 0));
						}
					}
				}
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// Returning from the product page allows another row to be opened.
			isChildFormVisible = false;

			OnResumeForm();
		}

		void ShowGroupListForm()
		{
			var intent = new Intent(this, typeof(TabHostForm));
			intent.PutExtra("paramShowActivity", typeof(GroupListActivityGroup).Name);
			intent.AddFlags(ActivityFlags.ClearTop);
			StartActivity(intent);
		}

		protected override void OnPause()
		{
			base.OnPause();

			OnStopForm();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			UnSubscribeEvent();
		}

		public override void OnBackPressed()
		{
			CloseForm();
		}

		private void CloseForm()
		{
            eSearch.ClearFocus();

            self = null;

			(this.Parent as GroupListActivityGroup)?.OnBackPressed();

			OverridePendingTransition(0, Resource.Animation.fade_out);
		}

        private void SubscribeEvent()
        {
            // Unsubscribing first keeps a single handler attached if this is called more than
            // once.
            UnSubscribeEvent();

            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;

            isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }

        private void UpdateImageIfNeeded(KindImage kind, Guid id, string fileName)
        {
            // Only product images are handled; other kinds are ignored.
            if (kind == KindImage.Product)
            {
                if (isFormVisible)
                {
                    // The event may arrive off the UI thread, so the view update is posted to it.
                    RunOnUiThread(() => UpdateImage(id, fileName, kind));
                }
                else
                {
                    updateImageList.Add(new UpdateImageProgress(kind, id, fileName));
                }

                // Records whether an update arrived while hidden, so OnResumeForm knows to replay
                // the queue.
                isUpdateImage = !isFormVisible;
            }
        }

        private void OnResumeForm()
        {
            // Skips the replay when the form never stopped being visible.
            if (isFormVisible)
                return;

            isFormVisible = true;

            if (isUpdateImage)
                UpdateResumeImageList();
        }

        private void OnStopForm()
        {
            // The queue is emptied on pause, so only updates that arrive while paused are replayed
            // on resume.
            isFormVisible = false;

            updateImageList.Clear();
        }

        private void UpdateResumeImageList()
        {
            if (updateImageList == null)
                return;

            // Replays from the newest entry back to the oldest, removing each one after it is
            // applied.
            var i = updateImageList.Count - 1;

            while (updateImageList.Count > 0)
            {
                UpdateImage(updateImageList[i].ItemId, updateImageList[i].FileName, updateImageList[i].Kind);
                updateImageList.RemoveAt(i);
                i--;
            }
        }
    }
}
