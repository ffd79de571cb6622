/*
 * Shows the user's bonus card as a QR or Code 128 image and lets the user open an order with a
 * short code, either typed into two four-character fields or scanned with the camera. OnCreate
 * binds the views and handlers, then awaits OnCreateView. OnCreateView sets visibility from
 * AppConfig.External and either draws the stored card track or first fetches a card through
 * UpdateCardNumber. Network and camera work is wrapped in StartRefresh/StopRefresh so the busy
 * overlay covers it. The static self points at the live form only between the end of OnCreate and
 * a close or back press.
 */
namespace DeliveryMobile
{
	using Android.App;
	using Android.Content.PM;
	using Android.OS;
	using Android.Runtime;
	using Android.Views;
	using Android.Widget;
	using AndroidX.Core.App;
	using AndroidX.Core.Content;
	using System;
	using System.Threading.Tasks;
	using ZXing;
	using ZXing.Common;
	using ZXing.Mobile;
	using ZXing.Rendering;

	using static DeliveryMobile.ApiDeliveryWorker;

	using static DeliveryMobile.Extension;
	using static DeliveryMobile.AppConfig;
	using static DeliveryMobile.Util;
	using static DeliveryMobile.UtilShared;

	[Activity(ScreenOrientation = ScreenOrientation.Portrait, Label = "")]
	public class BarCodeForm : Activity, View.IOnTouchListener
	{
		private ImageButton btnClose, btnClear, btnCamera;
		private Button btnRefresh, btnCheckinOrder;
		private ImageView imgCaptionBG, imgBarCode, imgCode128, imgQR, pbBusy;
		private TextView lblTitle, lblDescription, lblBarCode, lblCheckinOrder, lblDivider;
		private EditText e1, e2;
		private ScrollView svBase;
		private LinearLayout vCheckinOrder, vMain, vBarcodeCard;
		private RelativeLayout vBusy, rlClient, rlCaption, svBaseContent;
		private ConfigExternal configExternal;

		/// <summary>
		/// Assigned only after OnCreateView has finished, and cleared in CloseForm and
		/// OnBackPressed, so it is null while the form is still loading and after it closes.
		/// </summary>
		public static BarCodeForm self;

		private float viewWidth = 0f;
		/// <summary>
		/// Set while btnCamera_Click writes both halves, so the TextChanged handlers neither move
		/// focus nor submit; btnCamera_Click then submits exactly once itself.
		/// </summary>
		private bool shortCodeIsCamera;

		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.BarCodeForm);
			if (IsLight(AppColor.StatusBarBG))
			{
				// The light-status-bar flag is set only above API 23; older versions get a
				// darkened bar colour instead.
				if ((int)Build.VERSION.SdkInt > 23)
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LightStatusBar);
				else
					Window.SetStatusBarColor(DarkenColor(AppColor.StatusBarBG)); // Android 23 тоже LightStatusBar, но без черных иконок
			}

			// Points the shared UtilContext at this activity before any view work uses it.
			UtilContext = this;
			rlClient = FindViewById<RelativeLayout>(Resource.Id.rlClient);
			rlCaption = FindViewById<RelativeLayout>(Resource.Id.rlCaption);
			vMain = FindViewById<LinearLayout>(Resource.Id.vMain);
			vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
			btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
			lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
			imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
			lblDescription = FindViewById<TextView>(Resource.Id.lblDescription);
			imgCode128 = FindViewById<ImageView>(Resource.Id.imgCode128);
			imgQR = FindViewById<ImageView>(Resource.Id.imgQR);
			lblBarCode = FindViewById<TextView>(Resource.Id.lblBarCode);
			btnRefresh = FindViewById<Button>(Resource.Id.btnRefresh);
			pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
			vBarcodeCard = FindViewById<LinearLayout>(Resource.Id.vBarcodeCard);
			lblDivider = FindViewById<TextView>(Resource.Id.lblDivider);
			vCheckinOrder = FindViewById<LinearLayout>(Resource.Id.vCheckinOrder);
			lblCheckinOrder = FindViewById<TextView>(Resource.Id.lblCheckinOrder);
			btnCheckinOrder = FindViewById<Button>(Resource.Id.btnCheckinOrder);
			e1 = FindViewById<EditText>(Resource.Id.e1);
			e2 = FindViewById<EditText>(Resource.Id.e2);
			btnClear = FindViewById<ImageButton>(Resource.Id.btnClear);
			btnCamera = FindViewById<ImageButton>(Resource.Id.btnCamera);
			svBase = FindViewById<ScrollView>(Resource.Id.svBase);
			svBaseContent = FindViewById<RelativeLayout>(Resource.Id.svBaseContent);

			pbBusy.SetColor(AppColor.FormText);

			// Tapping the empty background hides the keyboard and drops focus from whichever view
			// holds it.
			svBaseContent.Click += (sender, e) =>
			{
				HideKeyboard(this);
				svBaseContent.FindFocus()?.ClearFocus();
			};

			btnClose.Click += (sender, e) => CloseForm();
			// Refresh reuses the form's idempotenceKey and redraws the image and number only when
			// UpdateCardNumber reports success.
			btnRefresh.Click += async (sender, e) =>
			{
				if (await UpdateCardNumber(this, idempotenceKey))
				{
					await ShowBarCode(imgBarCode, viewWidth, AppSettings.BonusSystem.UserCardTrack);
					lblBarCode.SetText(AppSettings.BonusSystem.UserCardNumber);
				}
			};

			btnCheckinOrder.Click += btnCheckinOrder_Click;
			// Auto-advance: typing "1234" into e1 while e2 is empty moves focus to e2 with the
			// cursor at its end. Once both fields hold four characters, the keyboard is hidden and
			// the order is submitted.
			e1.TextChanged += (object sender, Android.Text.TextChangedEventArgs e) =>
			{
				if (shortCodeIsCamera)
					return;
				// The clear button is visible whenever either field has any text.
				btnClear.SetVisible(UtilShared.IsNotNull(e1.Text) || UtilShared.IsNotNull(e2.Text), false);
				if (e1.Text.Length == 4)
				{
					if (e2.Text.Length == 4)
					{
						HideKeyboard(this);
						btnCheckinOrder_Click(btnCheckinOrder, null);
					}
					else
					{
						e2.SetFocus();
						e2.SetSelection(e2.Text.Length);
					}
				}
			};
			// Mirror of the e1 handler: when e2 fills first, focus jumps back to e1.
			e2.TextChanged += (object sender, Android.Text.TextChangedEventArgs e) =>
			{
				if (shortCodeIsCamera)
					return;
				btnClear.SetVisible(UtilShared.IsNotNull(e1.Text) || UtilShared.IsNotNull(e2.Text), false);
				if (e2.Text.Length == 4)
				{
					if (e1.Text.Length == 4)
					{
						HideKeyboard(this);
						btnCheckinOrder_Click(btnCheckinOrder, null);
					}
					else
					{
						e1.SetFocus();
						e1.SetSelection(e1.Text.Length);
					}
				}
			};
			// The 500 ms delay lets the layout settle before svBase scrolls to its bottom for
			// whichever field just gained focus.
			EventHandler<View.FocusChangeEventArgs> focusChange = (object sender, View.FocusChangeEventArgs e) =>
			{
				if (e.HasFocus)
					svBase.PostDelayed(() => svBase.SmoothScrollTo(0, svBase.Height), 500);
			};
			e1.FocusChange += focusChange;
			e2.FocusChange += focusChange;
			// Resets both fields, puts focus back on e1, hides the clear button and reopens the
			// keyboard.
			btnClear.Click += (object sender, EventArgs e) =>
			{
				e1.SetText(string.Empty);
				e2.SetText(string.Empty);
				e1.SetFocus();
				btnClear.SetHidden(false);
				ShowKeyboard(this);
			};
			btnClear.SetOnTouchListener(this); // Прозрачность!
			// Starts hidden until one of the fields gets text.
			btnClear.SetHidden(true);
			btnCamera.Click += btnCamera_Click;
			btnCamera.SetOnTouchListener(this); // Прозрачность!

			// self is assigned only after this await, so other code sees the form only once it is
			// fully set up.
			await OnCreateView();

			self = this;
		}

		/// <summary>
		/// Dims an ImageButton to half opacity while it is pressed and restores it on Up or Cancel.
		/// Because every event is consumed by returning true, the click fires only through
		/// PerformClick on Up.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e)
		{
			if (v is ImageButton)
			{
				switch (e.Action)
				{
					case MotionEventActions.Down:
						v.Alpha = 0.5f;
						break;
					case MotionEventActions.Up:
						v.Alpha = 1f;
						v.PerformClick();
						break;
					case MotionEventActions.Cancel:
						v.Alpha = 1f;
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// The new bitmap fades in over 600 ms.
		/// </summary>
		private static void SetBarcodeImage(ImageView imageView, Android.Graphics.Bitmap bitmap)
		{
			imageView.SetImage(bitmap );
			imageView.StartAnimation(new Android.Views.Animations.AlphaAnimation(0f, 1f) { Duration = 600 });
		}

		/// <summary>
		/// Shows the busy overlay and starts the spinner; always paired with StopRefresh in a
		/// finally block.
		/// </summary>
		private void StartRefresh()
		{
			vBusy.SetVisible(true, true);
			pbBusy.StartProgressBar();
		}

		private void StopRefresh()
		{
			vBusy.SetHidden(true);
			pbBusy.StopProgressBar();
		}

		/// <summary>
		/// The context must be a View. A QR code is a square half the screen width; Code 128 spans
		/// the full screen width and is 120 dp tall. For example, with a 1080 px screen at density
		/// 3, QR is 540×540 and Code 128 is 1080×360.
		/// </summary>
		private static async Task<Android.Graphics.Bitmap> GetBarcodeAsync(object context, string text, float viewWidth)
		{
			int width, height;
			var view = (View)context;

			width = view.Resources.DisplayMetrics.WidthPixels;
			float scaleFactor = view.Resources.DisplayMetrics.Density;

			if (AppConfig.External.BarCodeType == BarCodeTypeEnum.QR)
			{
				width = Convert.ToInt16(width / 2f);
				height = width;
			}
			else
			{
				height = Convert.ToInt16(scaleFactor * 120);
			}
			return await BarcodeInitAsync(text, width, height);
		}

		/// <summary>
		/// Encoding runs on the thread pool with zero margin, in the format chosen by
		/// AppConfig.External.BarCodeType.
		/// </summary>
		private static async Task<Android.Graphics.Bitmap> BarcodeInitAsync(string text, int width, int height)
		{
			return await Task.Run(() =>
			{
				BarcodeWriter barcodeWriter = new BarcodeWriter();
				barcodeWriter.Format = AppConfig.External.BarCodeType == BarCodeTypeEnum.QR ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128;
				barcodeWriter.Options = new EncodingOptions { Width = width, Height = height, Margin = 0 };
				barcodeWriter.Renderer = new BitmapRenderer();
				return barcodeWriter.Write(text);
			});
		}

		private static MobileBarcodeScanner GetZXingScanner(object context)
		{
			return new MobileBarcodeScanner { UseCustomOverlay = false, CancelButtonText = "Отмена", FlashButtonText = string.Empty };
		}

		/// <summary>
		/// Returns false whenever the camera permission is not yet granted. In that case it either
		/// shows an explanation dialog or fires the system request (request code 1), so scanning
		/// only happens on a later tap after the grant. When the permission is granted, it
		/// initializes the scanner with the application first.
		/// </summary>
		private static async Task<bool> CheckCameraPermission(object context)
		{
			var activity = (Activity)context;
			if (ContextCompat.CheckSelfPermission(activity, Android.Manifest.Permission.Camera) != Permission.Granted)
			{
				if (ActivityCompat.ShouldShowRequestPermissionRationale(activity, Android.Manifest.Permission.Camera))
				{
					new PopupSimpleDialog("Открыть заказ", AppConfig.NsCameraUsageDescription, "OK", null).Show(activity);
				}
				else
				{
					ActivityCompat.RequestPermissions(activity, new string[] { Android.Manifest.Permission.Camera }, 1);
				}

				return false;
			}
			else
			{
				MobileBarcodeScanner.Initialize(activity.Application);
				return true;
			}
		}

		/// <summary>
		/// Clears self and plays the slide-out animation, the same as CloseForm.
		/// </summary>
		public override void OnBackPressed()
		{

			base.OnBackPressed();

			self = null;
			this.OverridePendingTransition(0, Resource.Animation.pull_out_to_right);

		}

		private void CloseForm()
		{

			self = null;
			Finish();
			OverridePendingTransition(0, Resource.Animation.pull_out_to_right);

		}
		/// <summary>
		/// Both images are hidden and the sections are shown per config before loading. The divider
		/// appears only when both the card section and the order section are visible.
		/// </summary>
		private async Task OnCreateView()
		{
			imgCaptionBG.SetVisible(AppConfig.CaptionImageBG, true);
			
			lblTitle.SetText("Бонусная карта".ToUpper(AppConfig.CaptionTextUpper));
			lblDescription.Text = "Поднесите код к сканеру";
			btnRefresh.SetText("Обновить".ToUpper());
			lblCheckinOrder.SetText("Введите код с вашего чека");
			btnCheckinOrder.SetText("Открыть заказ".ToUpper());
			SetTextFont(AppConfig.CaptionTextFont, FontSizeFormTitle, CaptionTextBold, lblTitle);
			SetTextFont(FontSizeSmall, lblDescription, btnRefresh, lblCheckinOrder, btnCheckinOrder);
			SetTextFont(FontSizeMedium, lblBarCode);

			SetTextColor(AppColor.FormText, lblDescription);

			var userCardNumber = AppSettings.BonusSystem.UserCardNumber;
			// Shown up front only if a card number is already stored; its visibility and text are
			// updated after loading.
			lblDescription.SetVisible(UtilShared.IsNotNull(userCardNumber), false);

			configExternal = AppConfig.External;
			// imgBarCode becomes whichever of the two image views matches the configured format,
			// and all later drawing goes through it.
			imgBarCode = configExternal.BarCodeType == BarCodeTypeEnum.QR ? imgQR : imgCode128;

			imgCode128.SetHidden(true);
			imgQR.SetHidden(true);
			StopRefresh();

			vBarcodeCard.SetVisible(configExternal.BarcodeCardAvailable, true);
			vCheckinOrder.SetVisible(configExternal.CheckinOrderAvailable, true);
			btnCamera.SetVisible(!configExternal.CheckinOrderCameraHidden, true);

			lblDivider.SetVisible(vBarcodeCard.IsVisible() && vCheckinOrder.IsVisible(), true);
			e1.SetText(string.Empty);
			e2.SetText(string.Empty);

			var res = false;

			StartRefresh();

			// The finally block hides the overlay even if the network call or rendering throws.
			try
			{
				if (UtilShared.IsNotNull(userCardNumber))
				{
					res = await ShowBarCode(imgBarCode, viewWidth, AppSettings.BonusSystem.UserCardTrack);
					// The hint stays only if the image was actually drawn.
					lblDescription.SetVisible(imgBarCode.IsVisible(), false);
				}
				else
				{
					res = await UpdateCardNumber(this, idempotenceKey);
					if (res)
						await ShowBarCode(imgBarCode, viewWidth, AppSettings.BonusSystem.UserCardTrack);
				}
			}
			finally
			{
				StopRefresh();
			}

			// The number under the code is shown only when an image is visible and the config
			// allows showing it.
			lblBarCode.SetVisible(imgBarCode.IsVisible() && configExternal.BarcodeCardShowNumber, true);
			lblBarCode.SetText(AppSettings.BonusSystem.UserCardNumber);

			lblDescription.Text = res ? "Поднесите код к сканеру" : "Не удалось сформировать код. Нажмите кнопку \"ОБНОВИТЬ\"";

		}

		/// <summary>
		/// Created once per form instance and shared by the initial load and every Refresh, so
		/// repeated card-creation requests carry the same key.
		/// </summary>
		private Guid idempotenceKey = Guid.NewGuid();

		/// <summary>
		/// Returns false, showing a toast where one is coded, when the bonus system is inactive,
		/// the device is offline, or the customer lookup returns no Id. If the customer has no
		/// card, it requests one: an Error response shows its Problem text, NoError supplies the
		/// number and track, and anything else leaves both empty. Once a customer is found, it
		/// stores both values (null becomes empty) and returns true, even with an empty track;
		/// ShowBarCode then reports false for that track.
		/// </summary>
		public static async Task<bool> UpdateCardNumber(object context, Guid idempotenceKey)
		{
			if (!AppSettings.BonusSystem.IsActive)
				return false;

			if (!IsOnline(context))
			{
				ToastShow("Отсутствует подключение", ToastLength.Short, context);
				return false;
			}

			Guid? customerId = AppSettings.BonusSystem.CustomerId;

			var getCustomerResponse = await Bonus.GetCustomer(AppSettings.OwnerPhoneFull, customerId);
			if (getCustomerResponse == null || !getCustomerResponse.Id.HasValue)
			{
				ToastShow("Произошла ошибка на сервере", ToastLength.Short, context);
				return false;
			}

			string cardNumber = string.Empty, cardTrack = string.Empty;
			if (getCustomerResponse.Card == null)
			{
				var addCardResponse = await Bonus.AddCustomerCard(getCustomerResponse.Id.Value, AppSettings.OwnerPhoneFull, idempotenceKey);
				if (addCardResponse != null)
				{
					if (addCardResponse.ErrorCode == Bonus.ErrorCode.Error)
					{
						if (UtilShared.IsNotNull(addCardResponse.Problem))
							ToastShow(addCardResponse.Problem, ToastLength.Short, context);
					}
					else
						if (addCardResponse.ErrorCode == Bonus.ErrorCode.NoError)
					{
						cardNumber = addCardResponse.CardNumber;
						cardTrack = addCardResponse.CardTrack;
					}
				}
			}
			else
			{
				cardNumber = getCustomerResponse.Card.Number;
				cardTrack = getCustomerResponse.Card.Track;
			}

			AppSettings.BonusSystem.UserCardNumber = cardNumber ?? string.Empty;
			AppSettings.BonusSystem.UserCardTrack = cardTrack ?? string.Empty;
			return true;
		}

		/// <summary>
		/// The view's identity tag records the track it currently shows. Passing the same track
		/// again returns true without re-rendering, an empty track returns false, and a failed
		/// render clears the tag so the next call retries.
		/// </summary>
		public static async Task<bool> ShowBarCode(ImageView imageView, float viewWidth, string track)
		{
			if (imageView.GetIdentity() == track)
				return true;
			if (UtilShared.IsNotNull(track))
			{
				var image = await GetBarcodeAsync(imageView, track, viewWidth);
				if (image != null)
				{
					SetBarcodeImage(imageView, image);
					imageView.SetVisible(true, true);
					imageView.SetIdentity(track);
					return true;
				}
				else
				{
					imageView.SetHidden(false);
					imageView.SetIdentity(null);
					return false;
				}
			}
			else
				return false;
		}

		/// <summary>
		/// The busy overlay covers the whole scan. A cancelled scan returns silently, and a code
		/// not shaped like "1234-5678" gets an error dialog. Otherwise the halves go into e1 and e2
		/// under the guard flag, and the order is submitted once.
		/// </summary>
		private async void btnCamera_Click(object sender, EventArgs e)
		{
			StartRefresh();
			try
			{
				var shortCode = await GetCodeByCamera(this);
				if (UtilShared.IsNull(shortCode))
					return;
				if (shortCode.Length != 9 || shortCode.IndexOf('-') != 4)
				{
					new PopupSimpleDialog("Заказ", "Ваш код неверный", "OK", null).Show(this);
					return;
				}
				shortCodeIsCamera = true;
				e1.SetText(shortCode.Substring(0, 4));
				e2.SetText(shortCode.Substring(5, 4));
				shortCodeIsCamera = false;
				btnClear.SetVisible(UtilShared.IsNotNull(e1.Text) || UtilShared.IsNotNull(e2.Text), false);

				btnCheckinOrder_Click(btnCheckinOrder, null);
			}
			finally
			{
				StopRefresh();
			}
		}

		/// <summary>
		/// Returns null without scanning if the permission check fails, and null if the scan yields
		/// nothing. Spaces are stripped, so "1234 - 5678" becomes "1234-5678".
		/// </summary>
		public static async Task<string> GetCodeByCamera(object context)
		{
			if (!await CheckCameraPermission(context))
				return null;
			var scanner = GetZXingScanner(context);
			var result = await scanner.Scan();
			string shortCode = result?.Text?.Trim().Replace(" ", string.Empty);
			return shortCode;
		}

		/// <summary>
		/// Joins the two fields with '-', treating null text as empty; focus is cleared first so
		/// the keyboard-scroll handler does not fire during the request.
		/// </summary>
		private async void btnCheckinOrder_Click(object sender, EventArgs e)
		{
			e1.ClearFocus();
			e2.ClearFocus();

			StartRefresh();
			try
			{
				await CheckinOrder((e1.Text ?? string.Empty) + "-" + (e2.Text ?? string.Empty), this);
			}
			finally
			{
				StopRefresh();
			}
		}

		/// <summary>
		/// A valid code is 9 characters with '-' at index 4. For example, "12-5678" (length 7) gets
		/// the invalid-code dialog and sends no request. Otherwise the dialog keeps the failure
		/// text unless the response is NoError, in which case the order number joins the title and
		/// the server's DisplayMessage is preferred.
		/// </summary>
		public static async Task CheckinOrder(string shortCode, object context)
		{
			if (UtilShared.IsNull(shortCode) || shortCode.Length != 9 || shortCode.IndexOf('-') != 4)
			{
				new PopupSimpleDialog("Заказ", "Ваш код неверный", "OK", null).Show(context);
				return;
			}

			var message = "Не удалось открыть заказ";
			var response = await Bonus.CheckinOrder(AppSettings.OwnerPhoneFull, shortCode);
			var title = "Заказ";
			if (response != null)
			{
				if (response.ErrorCode == Bonus.ErrorCode.NoError)
				{
					if (UtilShared.IsNotNull(response.Number))
						title += $" №{response.Number}";
					message = UtilShared.IsNotNull(response.DisplayMessage) ? response.DisplayMessage : "Вы успешно авторизовались в заказе";
				}
			}

			new PopupSimpleDialog(title, message, "OK", null).Show(context);
		}
	}
}
