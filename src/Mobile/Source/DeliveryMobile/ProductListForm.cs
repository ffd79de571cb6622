/*
 * Runs an Android screen that lists dishes for one menu group, for the promotions group, or the
 * customer's free gift products taken from loyalty results. OnCreate reads the intent extras and
 * binds the views, then OnCreateActivity starts LoadProductList. That method builds and filters
 * the list on a background task, and SetAdapter then binds it to the ListView. Loyalty and image
 * events from AppDelegate.Sender are applied at once while the form is visible. While it is hidden
 * they are remembered through flags and a queue, and replayed in OnResumeForm. Taps on rows,
 * basket buttons and feedback buttons open the product page, add to the basket, or open the review
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
	/// <summary>
	/// Portrait-only activity; it is usually hosted inside an activity group, which is why Parent
	/// is used for navigation and as the context.
	/// </summary>
	[Activity(ScreenOrientation = ScreenOrientation.Portrait, Label = "Раздел")]
	public class ProductListForm : Activity
	{
		private ListView                      lvProduct;
		private TextView                      lblMessage;
		private TextView                      lblEmptyList;
		private LinearLayout                  vToast;
		private LinearLayout                  vFilter;
		private Button                        btnBack;
		private Button                        btnCancel;
		private Button                        btnFilter;
		private Button                        btnOrder;
		private ImageView                     pbRefresh;
		/// <summary>
		/// The hosting activity group when there is one, otherwise this activity; child screens and
		/// toasts are started through it so they run in the host.
		/// </summary>
		private Activity                      context;
		/// <summary>
		/// Stops a second product page from opening on quick repeated taps; OnResume clears it
		/// again.
		/// </summary>
		private bool                          isChildFormVisible;
		/// <summary>
		/// Product and sticker image updates that arrive while the form is hidden are queued here;
		/// UpdateResumeImageList drains the queue and OnStopForm empties it.
		/// </summary>
		private
		List<TabHostForm.UpdateImageProgress> updateImageList = new List<TabHostForm.UpdateImageProgress>();

		/// <summary>
		/// Points to the live instance from the end of OnCreate until CloseForm clears it.
		/// </summary>
		public static ProductListForm self;

		/// <summary>
		/// The two linked products resolved from the group's ChangeBasketProductCode in
		/// LoadProductList; when set, they are passed as JSON extras to the product page and to
		/// checkout.
		/// </summary>
		private Product changeBasketProductFirst;
		private Product changeBasketProductSecond;

		#region StartActivity - код, выполняемый при создании формы

		/// <summary>
		/// True when the intent carries paramIsMenuFormFrom; the form then lists gifts and no group
		/// is read from the intent.
		/// </summary>
		private bool isFreeProductList;
		/// <summary>
		/// Set by SubscribeEvent and OnResumeForm, cleared by OnStopForm; decides whether incoming
		/// events are handled now or deferred.
		/// </summary>
		private bool isFormVisible;
		/// <summary>
		/// Set when a loyalty change arrived while hidden, so OnResumeForm reloads the gift list.
		/// </summary>
		private bool isUpdateFreeProduct;
		private bool isUpdateImage;

		private Group group;

		/// <summary>
		/// True when neither gifts nor a group were requested; LoadProductList then uses the first
		/// group flagged IsActionList.
		/// </summary>
		private bool                    isActionList;
		/// <summary>
		/// The rows currently shown; productExListAll keeps the unfiltered rows once the filter
		/// dialog has been opened.
		/// </summary>
		private List<ProductEx> productExList;
		private List<ProductEx> productExListAll;
		private List<ProductFilter> filterList;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.ProductList);

			// API levels above 23 switch the status bar to dark icons; lower levels darken the bar
			// colour instead.
			if (AppColor.StatusBarBG.IsLight())
			{
				if ((int)Build.VERSION.SdkInt > 23)
				{
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
				}
				else
				{
					Window.SetStatusBarColor(AppColor.StatusBarBG.DarkenColor());
				}
			}

			context = Parent ?? this;
			Util.UtilContext = context;

			btnBack = FindViewById<Button>(Resource.Id.btnBack);
			lvProduct = FindViewById<ListView>(Resource.Id.lvProduct);

			vToast = FindViewById<LinearLayout>(Resource.Id.vToast);
			btnCancel = FindViewById<Button>(Resource.Id.btnCancel);
			lblMessage = FindViewById<TextView>(Resource.Id.lblMessage);

			pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
			lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);

			vFilter = FindViewById<LinearLayout>(Resource.Id.vFilter);
			btnFilter = FindViewById<Button>(Resource.Id.btnFilter);
			btnOrder = FindViewById<Button>(Resource.Id.btnOrder);

			pbRefresh.SetColor(AppColor.FormTextListView);

			Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnBack);
			Util.SetTextFont(lblMessage, btnCancel);

			//Картинка в заголовке формы
			if (AppConfig.CaptionImageBG)
			{
				ImageView imgLogo = FindViewById<ImageView>(Resource.Id.imgLogo);
				imgLogo.Visibility = ViewStates.Visible;
			}

			btnBack.Click += btnBack_Click;
			btnFilter.Click += ShowFilterDialog;
			btnOrder.Click += ShowOrderCheckoutActivity;
			lvProduct.ItemClick += lvProduct_ItemClick;

			vToast.Visibility = ViewStates.Invisible;
			vFilter.Visibility = ViewStates.Gone;

			// A group is parsed only for the non-gift list. Malformed JSON leaves group null, and
			// OnCreateActivity then treats the form as the promotions list.
			isFreeProductList = Intent.GetBooleanExtra("paramIsMenuFormFrom", false);

			if (!isFreeProductList)
			{
				string jsonGroup = Intent.GetStringExtra("paramGroup");

				if (UtilShared.IsNotNull(jsonGroup))
				{
					try
					{
						group = JsonConvert.DeserializeObject<Group>(jsonGroup);
					}
					catch
					{
						group = null;
					}
				}
			}

			// Loads the list and subscribes to events; self is assigned only after this returns.
			OnCreateActivity();

			DeliveryMobile.ProductListForm.self = this;

		}

		#endregion

		#region Реализация методов

		private void ShowBusy()
		{
			// Handlers are detached from the old adapter before it is dropped, so it can no longer
			// call AddBasket or ShowFeedbackForm.
			if (lvProduct.Adapter is ProductListAdapter adapter)
			{
				adapter.OnBasketClick -= AddBasket;
				adapter.OnFeedbackClick -= ShowFeedbackForm;
			}

			lvProduct.Adapter = null;

			lblEmptyList.SetHidden();

			pbRefresh.StartProgressBar();
		}

		private void HideBusy()
		{
			pbRefresh.StopProgressBar();

			// The empty-list label appears when the list is null or has no rows.
			Extension.SetVisible(lblEmptyList, productExList == null || productExList.Count == 0);
		}

		private void SetAdapter()
		{
			// -1 leaves the photo size to the adapter. In full-screen mode the width is the screen
			// width minus the side margins in dp times density. For example, 1080 px wide, margins
			// of 8+8 dp and density 3 give 1080 − 48 = 1032 px; an aspect of 1.5 then gives a
			// height of 688 px.
			int witdh = -1, height = -1;

			if (AppConfig.ListItemPhotoWidthFullScreen)
			{
				float density = Resources.DisplayMetrics.Density;
				witdh = (int)(Resources.DisplayMetrics.WidthPixels - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * density);
				height = (int)(witdh / AppConfig.ListItemPhotoAspect);
			}

			// The third argument is true only for one particular AppType value.
			lvProduct.Adapter = new ProductListAdapter(context, productExList, AppConfig.AppType == "befit", false, false, witdh, height);

			if (lvProduct.Adapter is ProductListAdapter adapter)
			{
				// Removing before adding keeps each handler subscribed exactly once.
				adapter.OnBasketClick -= AddBasket;
				adapter.OnBasketClick += AddBasket;

				adapter.OnFeedbackClick -= ShowFeedbackForm;
				adapter.OnFeedbackClick += ShowFeedbackForm;
			}
		}

		
		private void lvProduct_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// Taps on rows without a product, or on products marked Unavailable by the stop list,
			// are ignored.
			if (productExList?[e.Position]?.Product == null || productExList[e.Position].Product.Unavailable)
			{
				return;
			}

			ShowProductForm(productExList[e.Position].Product, e.Position);
		}

		private void ShowProductForm(Product product, int position)
		{
			// The guard is set before the activity starts and reset in OnResume, so only one
			// product page opens per visit.
			if (isChildFormVisible || product == null) return;

			isChildFormVisible = true;

			Intent intent = new Intent(context, typeof(ProductPageForm));
			// The whole visible product list goes into shared storage so the product page can page
			// through it; the position and id pick the starting item.
			Util.SetSharedValue("paramProductList", productExList.Select(x => x.Product).Serialized());

			intent.PutExtra("paramPosition", position);
			intent.PutExtra("paramProductId", product.Id.ToString());

			if (changeBasketProductFirst != null)
				intent.PutExtra("paramChangeBasketProductFirst",  JsonConvert.SerializeObject(changeBasketProductFirst));
			if (changeBasketProductSecond != null)
						intent.PutExtra("paramChangeBasketProductSecond",  JsonConvert.SerializeObject(changeBasketProductSecond));

			intent.PutExtra("paramIsFromBasket", false);
			intent.PutExtra("paramCount", 1);

			Bundle bundle = null;
			// The custom grow/shrink animation is used only above API 21; otherwise the bundle
			// stays null and the default transition plays.
			if ((int)Android.OS.Build.VERSION.SdkInt > 21)
			{
				bundle = Android.App.ActivityOptions.MakeCustomAnimation(context, Resource.Animation.grow_fade_in_center, Resource.Animation.shrink_fade_out_center).ToBundle();
			}

			// Started through the host with a request code, so the result comes back to the host
			// group.
			context.StartActivityForResult(intent, GroupListActivityGroup.REQUEST_CODE_PRODUCT_FORM, bundle);
		}


		private void ShowFeedbackForm(Product product, int position)
		{
			if (product == null)
			{
				return;
			}

			Intent intent = new Intent(context, typeof(ReviewForm));

			intent.PutExtra("paramTitle", UtilShared.ToUpper("Оценить блюдо", AppConfig.CaptionTextUpper));
			intent.PutExtra("paramDescription", product.Name);

			Bundle bundle = null;
			if ((int)Android.OS.Build.VERSION.SdkInt > 21)
			{
				bundle = Android.App.ActivityOptions.MakeCustomAnimation(context, Resource.Animation.grow_fade_in_center, Resource.Animation.shrink_fade_out_center).ToBundle();
			}

			context.StartActivity(intent, bundle);
		}
		/// <summary>
		/// Показать окно заказа
		/// </summary>
		public async void ShowOrderCheckoutActivity(object sender, EventArgs e)
		{
			// When the bonus system is inactive but sending an order requires authorization,
			// checkout is replaced by login. A known customer id leads to the confirmation form
			// with the stored phone; otherwise the login form opens with request code 2.
			if (!AppSettings.BonusSystem.IsActive && AppConfig.External.OrderSendAuthorizationRequired)
			{
				if (AppSettings.BonusSystem.CustomerId != Guid.Empty)
				{
					Intent intentForm = new Intent(context, typeof(ProfileLoginConfirmForm));

					intentForm.PutExtra("paramUserPhone", AppSettings.OwnerPhoneFull);
					intentForm.PutExtra("paramActivationType", 4);
					intentForm.PutExtra("paramIsActivationSend", true);

					context.StartActivity(intentForm, Android.App.ActivityOptions.MakeCustomAnimation(context, Resource.Animation.grow_fade_in_center, Resource.Animation.shrink_fade_out_center).ToBundle());
					OverridePendingTransition(Resource.Animation.grow_fade_in_center, 0);
				}
				else
				{
					Intent intentForm = new Intent(context, typeof(ProfileLoginForm));

					context.StartActivityForResult(intentForm, 2);
				}

				return;
			}

			Intent intent = new Intent(context, typeof(OrderCheckoutForm));
			intent.PutExtra("paramIsSelfServiceMarker", false);

			if (changeBasketProductFirst != null)
				intent.PutExtra("paramChangeBasketProductFirst",  JsonConvert.SerializeObject(changeBasketProductFirst));
			if (changeBasketProductSecond != null)
						intent.PutExtra("paramChangeBasketProductSecond",  JsonConvert.SerializeObject(changeBasketProductSecond));

			// The basket is emptied and then refilled only with the first change product, if there
			// is one, so the sum passed to checkout covers just that product.
			DatabaseHelper.ClearBasket();

			if (changeBasketProductFirst != null)
				await AddBasketAsync(changeBasketProductFirst);

			double orderSum = Convert.ToDouble(DatabaseHelper.GetBasketSum());

			intent.PutExtra("paramSum", orderSum);

			StartActivityForResult(intent, 0);
		}

		/// <summary>
		/// Смена картинки товара
		/// </summary>
		public void UpdateImage(Guid productId, string fileName, TabHostForm.UpdateImageProgress.KindImage kind)
		{
			// Finds the row by product id and turns it into a child index of the visible rows. For
			// example, product index 15 with first visible position 12 gives child 3. Rows that
			// are scrolled off screen have no child view and are skipped.
			if (productExList != null && productExList.Count > 0)
			{
				int productIndex = productExList.FindIndex(x => x.Product != null && x.Product.Id == productId);

				if (productIndex >= 0)
				{
					View view = lvProduct.GetChildAt(productIndex - lvProduct.FirstVisiblePosition);

					if (view == null)
					{
						return;
					}

					// Only product rows (without a Group) get images.
					if (productExList[productIndex].Group == null)
					{
						// A sticker update reloads just the sticker from its stored file; the
						// fileName argument is used only for product photos.
						if (kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
						{
							ProductListAdapter.LoadSticker(view.FindViewById<ImageView>(Resource.Id.imgBarcode), DatabaseHelper.GetPhotoFileName("stickerList", productExList[productIndex].Product.StickerImageId, 0));
						}
						else
						{
							// Uses the same size calculation as SetAdapter so the replaced photo
							// matches the other rows.
							int witdh = -1, height = -1;

							if (AppConfig.ListItemPhotoWidthFullScreen)
							{
								float density = Resources.DisplayMetrics.Density;
								witdh = (int)(Resources.DisplayMetrics.WidthPixels - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * density);
								height = (int)(witdh / AppConfig.ListItemPhotoAspect);
							}

							ProductListAdapter.LoadImage(view.FindViewById<ImageView>(Resource.Id.imgProduct), fileName, witdh, height);

							// After the photo is replaced, the sticker is shown again if its file
							// exists.
							if (productExList[productIndex].Product.IsStickerImageExist)
							{
								string fileNameBarcode = DatabaseHelper.GetPhotoFileName("stickerList", productExList[productIndex].Product.StickerImageId, 0);

								if (DatabaseHelper.CheckPhoto(fileNameBarcode))
								{
									ProductListAdapter.LoadSticker(view.FindViewById<ImageView>(Resource.Id.imgBarcode), fileNameBarcode);
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region События формы

		protected override void OnResume()
		{
			base.OnResume();

			isChildFormVisible = false;

			OnResumeForm();
		}

		protected override void OnPause()
		{
			base.OnPause();

			// Marks the form hidden so later events are deferred.
			OnStopForm();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Detaches from the static event sender so a destroyed form receives no more events.
			UnSubscribeEvent();
		}

		public override void OnBackPressed()
		{
			CloseForm();
		}

		#endregion

		#region Взаимодействие с формой

		private void btnBack_Click(object sender, System.EventArgs e)
		{
			CloseForm();
		}

		/// <summary>
		/// Закрыть форму и вернуться к предыдущему экрану
		/// </summary>
		private void CloseForm()
		{
			// Unsubscribes, clears self, and asks the parent group to go back. The gift list
			// expects MenuActivityGroup and the other lists expect GroupListActivityGroup; any
			// other parent does nothing.
			UnSubscribeEvent();

			self = null;

			if (isFreeProductList)
			{
				(Parent as MenuActivityGroup)?.OnBackPressed();
			}
			else
			{
				(Parent as GroupListActivityGroup)?.OnBackPressed();
			}

			OverridePendingTransition(0, 2130771987);
		}

		/// <summary>
		/// Показать или скрыть панель фильтра
		/// </summary>
		private void FilerLayoutVisible(bool isVisible)
		{
			vFilter.Visibility = isVisible ? ViewStates.Visible : ViewStates.Gone;
		}
		#endregion

		#region Обработчики событий
		private void ShowFilterDialog(object sender, System.EventArgs e)
		{
			// The first opening stores the full list and builds the category filters once, from
			// distinct non-empty categories. Later filters read from that stored list, so they can
			// widen the view again, and checkbox states stay between openings.
			productExListAll ??= productExList;
			filterList ??= productExListAll?.Select(p => p.Product?.Category).Where(c => UtilShared.IsNotNull(c)).Distinct().Select(c => new ProductFilter(c)).ToList();
			var dialog = new PopupProductFilterDialog(filterList ?? new List<ProductFilter>());
			dialog.OnOk += ApplyFilter;
			// Clear unchecks every category and reapplies the filter, which brings back the full
			// list.
			dialog.OnClear += () => { filterList?.ForEach(f => f.IsChecked = false); ApplyFilter(); };
			dialog.Show(context.FragmentManager, "dialog fragment");
		}

		// блюда отмеченных в фильтре категорий (ничего не отмечено - все)
		private void ApplyFilter()
		{
			// With no category checked, every row passes. Group headers are then recomputed: a row
			// starts a group if it is first or its ParentGroupName differs from the row before.
			// For example, groups X, X, Y give true, false, true.
			var names = filterList?.Where(f => f.IsChecked).Select(f => f.Name).ToList() ?? new List<string>();
			productExList = productExListAll?.Where(p => names.Count == 0 || names.Contains(p.Product?.Category)).ToList();
			for (int i = 0; i < (productExList?.Count ?? 0); i++)
				productExList[i].IsFirstInGroup = i == 0 || productExList[i].Product?.ParentGroupName != productExList[i - 1].Product?.ParentGroupName;
			SetAdapter();
			HideBusy();
		}

		/// <summary>
		/// Smooth-scrolls and checks again every 100 ms until the target row is first visible, for
		/// up to 10 attempts. Only when the loop stops and the target is row 0 does it snap with
		/// SetSelection(0).
		/// </summary>
		public static void DeterminedScrollTo(ListView listView, int index, int offset, int attempts = 0)
		{
			if (listView.FirstVisiblePosition != index && attempts < 10)
			{
				listView.SmoothScrollToPositionFromTop(index, offset, 100);
				listView.PostDelayed(() => { DeterminedScrollTo(listView, index, offset, ++attempts); }, 100);
			}
			else if(index == 0)
			{
				listView.SetSelection(0);
			}
		}
		public void ScrollToProductPosition(int position)
		{
			if (lvProduct == null || lvProduct.Adapter == null || productExList == null || position < 0 || productExList.Count < position)
			{
				return;
			}

			int currentProductIndex = position;

			int prePosition = -1;

			// A target more than 10 rows away is reached by jumping to 10 rows before or after it
			// first. For example, first visible 2 and target 40 jump to 30, and the smooth scroll
			// covers only the rest.
			if (currentProductIndex - lvProduct.FirstVisiblePosition > 10)
			{
				prePosition = currentProductIndex - 10;
			}
			else if (lvProduct.FirstVisiblePosition - currentProductIndex > 10)
			{
				prePosition = currentProductIndex + 10;
			}

			if (prePosition >= 0)
			{
				lvProduct.SetSelection(prePosition);
			}

			// The offset is the top item margin in pixels minus one. For example, 8 dp at density
			// 2.625 gives 21, so the offset is 20.
			int top = Convert.ToInt16(Math.Truncate(AppConfig.ListItemMarginTop * ApplicationContext.Resources.DisplayMetrics.Density)) - 1;

			DeterminedScrollTo(lvProduct, currentProductIndex, top, 0);
		}

		public bool IsActionList
		{
			get
			{
				return isActionList;
			}
		}

		#endregion

	#region Настройка формы

	#region  Обработка событий
	/// <summary>
	/// Подписка на события
	/// </summary>
	private void SubscribeEvent()
	{
		// Unsubscribing first prevents duplicate handlers; marking the form visible lets events
		// apply immediately.
		UnSubscribeEvent();

		AppDelegate.Sender.OnChangeOrderLoyality += UpdateFreeProductIfNeeded;
		AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;

		isFormVisible = true;
	}

	/// <summary>
	/// Отключение от событий
	/// </summary>
	private void UnSubscribeEvent()
	{
		AppDelegate.Sender.OnChangeOrderLoyality -= UpdateFreeProductIfNeeded;
		AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
	}

	/// <summary>
	/// Обработка события - пересчитать расчет бонусов (если нужно)
	/// </summary>
	private void UpdateFreeProductIfNeeded(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality)
	{
		// Loyalty changes matter only for the gift list. A visible form reloads on the UI thread,
		// a hidden one records the need; handling it while visible clears the flag.
		if (!isFreeProductList)
		{
			return;
		}

		if (isFormVisible)
		{
			RunOnUiThread(() => { LoadProductList(loyality); });
		}

		isUpdateFreeProduct = !isFormVisible;
	}

	/// <summary>
	/// Обработка события - обновить картинку в списке, если нужно
	/// </summary>
	private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
	{
		// Only product and sticker images are handled; while hidden they are queued for the
		// resume.
		if (kind == TabHostForm.UpdateImageProgress.KindImage.Product
			|| kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
		{
			if (isFormVisible)
			{
				RunOnUiThread(() => { UpdateImage(id, fileName, kind); });
			}
			else
			{
				updateImageList.Add(new TabHostForm.UpdateImageProgress(kind, id, fileName));
			}

			isUpdateImage = !isFormVisible;
		}
	}

	private void UpdateResumeImageList()
	{
		if (updateImageList == null)
		{
			return;
		}

		// Drains from the end, newest first; removing the last item each time keeps the index
		// valid.
		int itemIndex = updateImageList.Count - 1;

		while (updateImageList.Count > 0)
		{
			UpdateImage(updateImageList[itemIndex].ItemId, updateImageList[itemIndex].FileName, updateImageList[itemIndex].Kind);
			updateImageList.RemoveAt(itemIndex);
			itemIndex--;
		}
	}

	#endregion

	#region Действия при каждом вызове формы

	/// <summary>
	/// Действия при выводе формы на экран
	/// </summary>
	private void OnResumeForm()
	{
		///Если форма и так активна, то выход
		if (isFormVisible)
		{
			// The first resume after OnCreate ends here, because SubscribeEvent has already marked
			// the form visible.
			return;
		}

		//Форма снова активна
		isFormVisible = true;

		if (isUpdateFreeProduct)
		{
			// Null makes GetFreeProductExList read the stored loyalty result from the database.
			UpdateFreeProductIfNeeded(null);
		}

		if (isUpdateImage)
		{
			UpdateResumeImageList();

		}
	}

	/// <summary>
	/// Действия при закрытии/скрытии формы
	/// </summary>
	private void OnStopForm()
	{
		isFormVisible = false;
		updateImageList.Clear();
	}

	#endregion

	/// <summary>
	/// Установка параметров формы при первой загрузке
	/// </summary>
	private void OnCreateActivity()
	{
		Extension.SetText(lblEmptyList, isFreeProductList ? "Список подарков пуст" : "Список блюд пуст");
		// The order button stays hidden until LoadProductList decides whether to show it.
		Extension.SetHidden(btnOrder);

		isActionList = !isFreeProductList && group == null;

		if (isActionList)
		{
			Extension.SetText(btnBack, UtilShared.ToUpper("Акции", AppConfig.CaptionTextUpper));
		}
		if (isFreeProductList)
		{
			Extension.SetText(btnBack, UtilShared.ToUpper("Мои подарки", AppConfig.CaptionTextUpper));
		}
		else if (group != null)
		{
			Extension.SetText(btnBack, group.Name?.ToUpper(AppConfig.CaptionTextUpper));
		}

		// LoadProductList is async void, so it returns at its first await and events are
		// subscribed while loading continues.
		LoadProductList();

		SubscribeEvent();

		if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListGroupSelect)
		{
			Metrica.EventGroupSelect(AppSettings.OwnerPhoneFull, group?.Name, group?.Code);
		}
	}

	/// <summary>
	/// Загрузить список блюд
	/// </summary>
	private async void LoadProductList(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality = null)
	{
		// For gifts, while a loyalty calculation is still processing, the method returns with the
		// spinner running; a later loyalty change event reloads the list through
		// UpdateFreeProductIfNeeded.
		ShowBusy();

		if (isFreeProductList && AppDelegate.Sender.CalculateOrderLoyalityStatus == AppProcessStatusType.Processing)
		{
			return;
		}

		try
		{
			await Task.Run(() =>
										 {
											 if (isActionList)
											 {
												 // With no promotions group, the form closes and no
												 // list is built.
												 List<Group> groupList = DatabaseHelper.GetGroupList().Where(x => x.IsActionList).ToList();

												 if (groupList == null || groupList.Count == 0)
												 {
													 CloseForm();
													 return;
												 }

												 this.group = groupList.First();
											 }

											 // The group's product code picks a linked pair. A
											 // product holding a second code is the first of the
											 // pair; one holding a first code is the second. The
											 // partner is looked up by that code.
											 if (group != null && UtilShared.IsNotNull(group.ChangeBasketProductCode))
											 {
												 Product product = DatabaseHelper.GetProduct(group.ChangeBasketProductCode);

												 if (UtilShared.IsNotNull(product?.ChangeBasketProductFirstCodeSecond))
												 {
													 changeBasketProductFirst = product;
													 changeBasketProductSecond = DatabaseHelper.GetProduct(product.ChangeBasketProductFirstCodeSecond);
												 }
												 else if (UtilShared.IsNotNull(product?.ChangeBasketProductFirstCodeFirst))
												 {
													 changeBasketProductSecond = product;
													 changeBasketProductFirst = DatabaseHelper.GetProduct(product.ChangeBasketProductFirstCodeFirst);
												 }
											 }

											 if (isFreeProductList)
											 {
												 productExList = GetFreeProductExList(loyality);
											 }
											 else
											 {
												 productExList = DatabaseHelper.GetProductExListByGroup(group.Id, AppSettings.OrderTypeActive);
											 }

											 // The stop list holds one product id per
											 // zero-or-negative balance record at the active
											 // terminals.
											 List<Guid> terminalIdList = AppSettings.TerminalIdActiveList;

											 List<Guid> stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList)
											                                     .Where(s=>s.Balance <= 0)
											                                     .Select(s => s.ProductId).ToList();

											 // Keeps products included in the menu that can be
											 // sold on at least one active terminal. For example,
											 // active T1, T2 with sale banned on T1 keeps the
											 // product; banned on T1 and T2 removes it. A null
											 // terminal or ban list keeps it.
											 productExList = productExList?.Where(p => p.Product.IsIncludedInMenu && (terminalIdList == null || p.Product.ProhibitedToSaleOn == null || terminalIdList.Except(p.Product.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any())).ToList();

											 if (stopList!= null 
											     && stopList.Any() 
												 && terminalIdList!= null 
											     && terminalIdList.Any())
											 {
												 if (AppConfig.External.ProductInStopListVisible)
												 {
													 productExList.ForEach(productEx => {
																						  // A product counts as unavailable when its stop
																						  // entries number at least the active terminals, e.g.
																						  // 2 entries with 2 terminals. The configuration
																						  // decides whether such products are marked
																						  // Unavailable or removed.
																						  if (productEx?.Product != null && stopList.Count(s => s == productEx.Product.Id) >= terminalIdList.Count())
																						  {
																							  productEx.Product.Unavailable = true;
																						  }
																					  });
												 }
												 else
												 {
													 productExList = productExList?.Where(p => stopList.Count(s => s == p.Product.Id) < terminalIdList.Count()).ToList();
												 }
											 }

											 productExList.ForEach(productEx => {
																					if (productEx?.Product != null)
																					{
																						// Price and default modifier sums are recalculated
																						// for the active terminal.
																						productEx.Product.PriceByTerminalUpdate();
																						productEx.Product.ModifierDefaultSumByTerminalUpdate();
																					}
																				});

											 if (AppConfig.ProductListFooterByCategoryFoodVisible)
											 {
												 decimal energy, fiber, fat, carbohydrate;
												 energy = fiber = fat = carbohydrate = default(decimal);

												 // Adds each row's nutrition, scaled by WeightScale
												 // and rounded to one decimal. At the last row, or
												 // before a row starting a new group, a footer row
												 // with the totals is inserted. Length and index are
												 // increased to step over it, and the sums are reset.
												 // For example, A(first), B, C(first) get footers
												 // after B and after C.
												 for (int length = productExList.Count, index = 0; index < length; index++)
												 {
													 energy += Math.Round(productExList[index].Product.EnergyFullAmount * productExList[index].Product.WeightScale,1);
													 fiber += Math.Round(productExList[index].Product.FiberFullAmount * productExList[index].Product.WeightScale,1);
													 fat += Math.Round(productExList[index].Product.FatFullAmount * productExList[index].Product.WeightScale,1);
													 carbohydrate += Math.Round(productExList[index].Product.CarbohydrateFullAmount * productExList[index].Product.WeightScale,1);

													 if (index == length - 1 || productExList[index + 1].IsFirstInGroup)
													 {
														 Product product = new Product
														 {
															 EnergyFullAmount = energy,
															 FiberFullAmount = fiber,
															 FatFullAmount = fat,
															 CarbohydrateFullAmount = carbohydrate
														 };

														 productExList.Insert(index + 1, new ProductEx(product)
														 {
															 Kind = ProductEx.ItemType.FooterByCategory
														 });

														 length++;
														 index++;

														 energy = fiber = fat = carbohydrate = default(decimal);
													 }
												 }
											 }
					});
		}
		finally
		{
			// The spinner stops even if the task throws; HideBusy runs before SetAdapter and sets
			// the empty label from productExList.
			HideBusy();
		}

		SetAdapter();

		// The order button appears only for one particular AppType value and only when a
		// change-basket product exists.
		Extension.SetVisible(btnOrder, (AppConfig.AppType == "befit" && (changeBasketProductFirst != null || changeBasketProductSecond != null)));
	}

	private List<ProductEx> GetFreeProductExList(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality)
	{
		List<ProductEx> productExList = new List<ProductEx>();

		if (loyality == null)
		{
			// With no result passed in, the stored order loyalty is read from the database.
			loyality = DatabaseHelper.GetOrderLoyality(true)?.Response;
		}

		if (loyality?.CheckinResult?.LoyaltyResult?.ProgramResults != null)
		{
			foreach (var programResult in loyality.CheckinResult.LoyaltyResult.ProgramResults)
			{
				if (programResult.FreeProducts != null && programResult.FreeProducts.Count > 0)
				{
					string name = programResult.Name;

					foreach (ApiDeliveryWorker.Bonus.FreeProductsGroup freeProductsGroup in programResult.FreeProducts)
					{
						if (freeProductsGroup.ProductCodes != null)
						{
							foreach (var freeProductCode in freeProductsGroup.ProductCodes)
							{
								ProductEx productEx = new ProductEx(DatabaseHelper.GetProduct(freeProductCode));

								if (productEx?.Product != null)
								{
									// The program name becomes the group header on the program's
									// first resolved product only; nulling it keeps later gifts of
									// the same program under that header. Codes with no matching
									// product are skipped.
									if (UtilShared.IsNotNull(name))
									{
										productEx.Product.ParentGroupName = name;
										productEx.IsFirstInGroup = true;
										name = null;
									}

									productExList.Add(productEx);
								}
							}
						}
					}
				}
			}
		}

		return productExList;
	}

	private async void AddBasket(Product product, int position)
	{
		// Products that need modifiers, or are set to open their card first, go to the product
		// page; the rest are added with quantity 1.
		if (product.WithModifierSwitcher || product.OpenCardBeforeBasket)
		{
			ShowProductForm(product, position);
		}
		else
		{
			await AddBasketAsync(product);
		}
	}

	private async Task AddBasketAsync(Product product)
	{
		try
		{
			await BasketForm.AddBasketAsync(product, 1);
		}
		catch (Exception exception)
		{
			// On failure, the inner exception's message (or a fallback) is shown and no basket
			// change is raised.
			Util.ToastShow(exception.InnerException?.Message ?? "Не удалось добавить товар в корзину", 1, context);
			return;
		}

		// On success, a basket change event is raised, and a toast is shown for every AppType
		// except one particular value.
		this.RaiseEventChangeBasket(null, false);

		if (AppConfig.AppType != "befit")
		{
			Util.ToastShow($"{product.Name} добавлен в корзину", 0, context);
		}
	}

	private void InitTagListAsync()
	{
	}

	#endregion
	}
}
