/*
 * Runs the launch screen of the delivery app. It sets up the splash view, migrates stored data
 * when the saved version code is below fixed thresholds, and then starts a load pass.
 * LoadBackgroundData drives that pass from the UI thread and hands the work to the static
 * LoadBackgroundDataAsync, whose LoadResult decides whether to show an error dialog, an update
 * prompt, or go on to region selection and TabHostForm. The error dialog's buttons and the update
 * prompt's decline call LoadBackgroundData again, so the pass repeats until it reaches Start. Each
 * helper from DownloadCityListAsync onward saves one list and, on success, records the response
 * revision in AppSettings.RevisionClient, which IsNeedUpdate later checks.
 */
namespace DeliveryMobile
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using System.Threading.Tasks;
	using Android.App;
	using Android.Content;
	using Android.Content.PM;
	using Android.Graphics;
	using Android.Net;
	using Android.OS;
	using Android.Runtime;
	using Android.Views;
	using Android.Views.Animations;
	using Android.Widget;

	[Activity(Label = "@string/applicationName", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, Theme = "@android:style/Theme.Wallpaper.NoTitleBar")]
	public class StartForm : Activity
	{
		/// <summary>
		/// Outcome of a load pass, as handled by the switch in LoadBackgroundData: Error opens the
		/// retry dialog, Update opens the update prompt, and Start moves on to ShowTabHostForm.
		/// </summary>
		public enum LoadStatus
		{
			Error,
			Update,
			Start
		}

		/// <summary>
		/// Message holds the text for Error or Update. IsExtended is true only for a recommended
		/// update, which lets the user decline the prompt.
		/// </summary>
		public class LoadResult
		{
			public LoadStatus Status { get; set; }
			public string Message { get; set; }
			public bool IsExtended { get; set; }
		}

		#region Переменные класса

		private string className = string.Empty;

		private ImageView pbPreloader;
		private TextView lblDescription, lblVersion, lblLicense;
		/// <summary>
		/// Cleared when the user declines a recommended update, so the next pass skips only the
		/// recommended check. The required minimum build is still enforced.
		/// </summary>
		private bool IsCheckRecommendedUpdate = true;
		/// <summary>
		/// Set when the region list is shown, so that the return to ShowTabHostForm after a pick
		/// does not clear the basket and region again.
		/// </summary>
		private bool regionSelected;

		#endregion

		#region Переопределенные методы

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			AesCryptoServiceProvider x = new AesCryptoServiceProvider();


            SetContentView(DeliveryMobile.Resource.Layout.StartForm);
			var btn = FindViewById<TextView>(DeliveryMobile.Resource.Id.btn_symbols);
			btn.Visibility = ViewStates.Visible;

			Window.AddFlags(WindowManagerFlags.TranslucentStatus);
			// Свой цвет для статусбара
			if (!Util.IsLight(AppColor.StartActivityTextVersion) && (int)Build.VERSION.SdkInt > (int)BuildVersionCodes.M)
			{
				// Requests dark status bar icons only when the version text colour is not light
				// and the API level is above M.
				Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible | (StatusBarVisibility)SystemUiFlags.LightStatusBar;
			}

			className = GetType().Name;
			Util.UtilContext = this;

			this.lblDescription = FindViewById<TextView>(DeliveryMobile.Resource.Id.lblDescription);
			this.lblVersion = FindViewById<TextView>(DeliveryMobile.Resource.Id.lblVersion);
			this.lblLicense = FindViewById<TextView>(DeliveryMobile.Resource.Id.lblLicense);
			var ivPreview = FindViewById<ImageView>(DeliveryMobile.Resource.Id.ivPreview);
			this.pbPreloader = FindViewById<ImageView>(DeliveryMobile.Resource.Id.pbPreloader);

			if (!AppConfig.StartActivityCustomPreloader)
			{
				this.pbPreloader.SetColor(AppColor.StartActivityText);
			}

			float density = Application.Context.Resources.DisplayMetrics.Density;
			AppSettings.ImageSizeFull = Application.Context.Resources.DisplayMetrics.WidthPixels;
			// Converts the configured list photo width from dp to pixels. For example, 80 at
			// density 2.0 gives 160.
			AppSettings.ImageSizeSmall = Convert.ToInt16(Math.Round(AppConfig.ListItemPhotoWidth * density));

			// The stored splash picture replaces the layout image only when the database is
			// initialised and the config has a splash URL. A missing photo keeps the default
			// image. The organization is read only for its Id, which forms the file name.
			if (AppSettings.DbIsInit && AppConfig.External != null && AppConfig.External.SplashScreenUrl.IsNotNull())
			{
				var organization = DatabaseHelper.GetOrganization();

				var bitmap = DatabaseHelper.GetPhoto(DatabaseHelper.GetPhotoFileName("splashScreen", organization.Id, 0), AppSettings.ImageSizeFull);

				if (bitmap != null)
				{
					ivPreview.SetImageBitmap(bitmap);
				}
			}

			// Both sides are lowercased, so the match ignores case. Any other value falls back to
			// FitCenter without adjusting the view bounds.
			if (AppConfig.StartActivityImageAspect.ToLower() == "centerCrop".ToLower())
			{
				ivPreview.SetScaleType(ImageView.ScaleType.CenterCrop);
			}
			else if (AppConfig.StartActivityImageAspect.ToLower() == "center".ToLower())
			{
				ivPreview.SetScaleType(ImageView.ScaleType.Center);
			}
			else
			{
				ivPreview.SetScaleType(ImageView.ScaleType.FitCenter);
				ivPreview.SetAdjustViewBounds(false);
			}

			ivPreview.StartAnimation(AnimationUtils.LoadAnimation(this, DeliveryMobile.Resource.Animation.slow_appearance));

			// The stored VersionCode is passed as the previous version, so migrations run before
			// the load touches the database.
			this.CheckDatabaseRebuild(AppSettings.VersionCode);

			AppSettings.Version = PackageManager.GetPackageInfo(PackageName, 0).VersionName;

			this.lblVersion.Visibility = ViewStates.Visible;
			// A licensed build hides the demo notice; otherwise the notice is shown.
			if (AppConfig.License)
			{
				this.lblLicense.Visibility = ViewStates.Gone;
			}
			else
			{
				this.lblLicense.Visibility = ViewStates.Visible;
			}
			this.LoadBackgroundData();
		}

		#endregion

		#region Индикатор загрузки

		/// <summary>
		/// Смена вида предзагрузчика
		/// </summary>
		/// <param name="isVisible">Видимость области сообщения. ЛОЖЬ, если скрыта</param>
		private void ProgressStatus(bool isVisible)
		{
			// Shows or hides the spinner and the status text together. The spin animation runs
			// only while they are visible.
			this.pbPreloader.SetVisible(isVisible, true);

			this.lblDescription.SetVisible(isVisible);

			if (isVisible)
			{
				this.pbPreloader.StartAnimation(AnimationUtils.LoadAnimation(this, DeliveryMobile.Resource.Animation.spinner_loading_animation));
			}
			else
			{
				this.pbPreloader.ClearAnimation();
			}
		}

		#endregion

		#region Popup сообщения

		private void ForceClose(string message)
		{
			// Both buttons restart the load, and the dialog cannot be cancelled, so the user stays
			// on this screen until a pass succeeds.
			var popup = new PopupSimpleDialog("Запуск приложения", message, null, "Повторить", null);
			popup.OkClick -= this.LoadBackgroundData;
			popup.OkClick += this.LoadBackgroundData;
			popup.CancelClick -= this.LoadBackgroundData;
			popup.CancelClick += this.LoadBackgroundData;

			popup.Cancelable = false;
			popup.Show(this);
		}

		/// <summary>
		/// Показ уведомления об обновлении
		/// </summary>
		private void ShowUpdateNotification(string message, bool isRecommended)
		{
			// A cancel label is passed only for a recommended update; for a required update it is
			// null.
			var popup = new PopupSimpleDialog("Обновление", message, "Обновить", isRecommended ? "Не сейчас" : null, null);
			popup.CancelClick -= () =>
			{
				IsCheckRecommendedUpdate = false;
				LoadBackgroundData();
			};
			// Declining turns off the recommended check and reloads, so the next pass can reach
			// Start.
			popup.CancelClick += () =>
			{
				IsCheckRecommendedUpdate = false;
				LoadBackgroundData();
			};
			popup.OkClick -= () =>
			{
				string link = UtilShared.GetUpdateLink(Util.GetAppStore(this));
				if (link.IsNotNull())
				{
					try
					{
						StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
					}
					catch
					{
						Util.ToastShow("Не удается обновить приложение. Попробуйте удалить приложение и установить его заново");
						this.ShowUpdateNotification(message, isRecommended);
					}
				}
			};
			// Opens the store link for the detected store. If the activity fails to start, a toast
			// is shown and the same prompt is reopened.
			popup.OkClick += () =>
			{
				string link = UtilShared.GetUpdateLink(Util.GetAppStore(this));
				if (link.IsNotNull())
				{
					try
					{
						StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
					}
					catch
					{
						Util.ToastShow("Не удается обновить приложение. Попробуйте удалить приложение и установить его заново");
						this.ShowUpdateNotification(message, isRecommended);
					}
				}
			};
			popup.Show(this);
		}

		/// <summary>
		/// Вывод на экран списка регионов
		/// </summary>
		private async void ShowRegionList()
		{
			// Builds the region list from the cached cities without duplicates. The popup's index
			// points into this list.
			var regionList = (await DatabaseHelper.GetCityListAsync())?.Select(x => x.Region).Distinct().ToList();

			if (regionList == null || regionList.Count == 0)
			{
				this.ForceClose("Ошибка обновления регионов. Проверьте подключение к интернету");
				return;
			}

			var popup = new PopupMenuListDialog("Выберите регион", regionList) { ShowCancel = false };
			popup.OnButtonClick -= async (index) =>
			{
				await AppSettings.UpdateRegion(regionList[index]);
				this.ShowTabHostForm();
			};
			// Saves the picked region and calls ShowTabHostForm again; with Region now set, that
			// call takes the branch that opens TabHostForm.
			popup.OnButtonClick += async (index) =>
			{
				await AppSettings.UpdateRegion(regionList[index]);
				this.ShowTabHostForm();
			};

			RunOnUiThread(() =>
			{
				popup.Show(this);
			});
		}

		#endregion

		#region Внутренние методы

		/// <summary>
		/// Переход в окно TabHostForm
		/// </summary>
		private async void ShowTabHostForm()
		{
			// This runs on every call, including the second call made after a region is picked.
			if (AppConfig.External.MetricaEventListStartApp)
			{
				Metrica.EventStartApp();
			}

			// An empty region diverts to the region list instead of opening the main screen.
			if (UtilShared.IsNull(AppSettings.Region))
			{
				this.ShowRegionList();
				regionSelected = true;
			}
			else
			{
				// Очистка корзины после запуска
				if (!regionSelected && AppConfig.External.RegionSelectAfterStart)
				{
					// When RegionSelectAfterStart is on and no region was just picked in this
					// activity, the basket is cleared and the stored region is reset to null
					// before TabHostForm opens.
					DatabaseHelper.ClearBasket();
					await AppSettings.UpdateRegion(null);
				}

				// ClearTop with SingleTop reuses an existing TabHostForm on top of the stack
				// instead of stacking another one.
				var startActivityIntent = new Intent(this, typeof(TabHostForm)).AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

				// Push notification extras are forwarded with a reload flag only when the message
				// has both a title and a body.
				if (Intent.Extras != null)
				{
					var message = MyFirebaseMessagingService.GetMessageExtras(Intent.Extras);
					if (message != null && message.Title.IsNotNull() && message.Body.IsNotNull())
					{
						startActivityIntent.PutExtras(Intent.Extras).PutExtra("reload", true);
					}
				}

				StartActivity(startActivityIntent);

				// Finishes this activity so that Back does not return to the splash screen.
				Finish();
			}
		}

		/// <summary>
		/// Действия при обновлении CheckDatabaseRebuild
		/// </summary>
		/// <param name="previosVersionCode">Версия кода приложения, с которого обновлялись</param>
		private void CheckDatabaseRebuild(int previosVersionCode)
		{
			// The blocks add up. For example, a previous code of 1100 skips the first block but
			// runs the 1229 and 1470 steps.
			if (previosVersionCode < 1041)
			{
				// Resets the stored nomenclature revision to 0.
				AppSettings.Update(AppSettings.RevisionClient, RevisionType.Nomenclature, 0);
			}

			if (previosVersionCode < 1229)
			{
				AppSettings.SharedPreferencesBonusAndOwnerEncrypt();

				if (AppSettings.DbIsInit)
				{
					DatabaseHelper.AddressAndHistoryEncrypt();
				}
			}

			// Only history records with no Status change. With neither OrderInfo nor OrderRequest
			// a record becomes Fail, with a request only it becomes New, and otherwise it takes
			// state and status from the server order info. The whole list is then saved back.
			if (previosVersionCode < 1470)
			{
				var history = DatabaseHelper.GetHistoryList(true);
				if (history != null && history.Any())
				{
					// Переносим историю заказов из старого формата в новый
					for (int i = 0; i < history.Count; i++)
					{
						if (history[i].Status.IsNull())
						{
							if (history[i].OrderInfo == null && history[i].OrderRequest == null)
							{
								history[i].State = ApiDeliveryWorker.State.Fail;
								history[i].Status = "Не отправлен";
							}
							else if (history[i].OrderInfo == null)
							{
								history[i].State = ApiDeliveryWorker.State.New;
								history[i].Status = "Новый";
							}
							else
							{
								history[i].State = History.GetState(history[i].OrderInfo.Status);
								history[i].Status = History.GetStatus(history[i].State, history[i].IsSelfService);
							}
						}
					}

					DatabaseHelper.SaveHistoryList(history);
				}
			}
		}

		/// <summary>
		/// Загрузка в фоновом потоке
		/// </summary>
		private async void LoadBackgroundData()
		{
			// Labels, fonts and colours are reapplied on every pass, because the retry and decline
			// paths call this method again.
			this.lblVersion.Text = $"Версия {AppSettings.Version}";
			this.lblLicense.Text = $"Не для коммерческого использования. Демонстрационная версия";
			this.lblDescription.Text = "Загрузка меню";

			Util.SetTextFont(this.lblVersion, this.lblDescription, this.lblLicense);
			Util.SetTextColor(AppColor.StartActivityTextVersion, this.lblVersion);
			Util.SetTextColor(AppColor.StartActivityText, this.lblDescription, this.lblLicense);

			ProgressStatus(true);
			// A failed database check clears the settings that depend on it and forces a new
			// token. DbIsInit is false afterwards, so the pass downloads every list.
			if (!await DatabaseHelper.CheckDatabase())
			{
				AppSettings.DbIsInit = false;

				AppSettings.AddressId = Guid.Empty;
				AppSettings.AddressName = null;
				AppSettings.ArchiveIsload = false;
				AppSettings.RevisionClient = null;

				await ApiDeliveryWorker.GetTokenAsync(true);
			}

			// The load runs on a pool thread, so each UI action below goes through RunOnUiThread.
			await Task.Run(async () =>
			{
				var result = await LoadBackgroundDataAsync(this, this.IsCheckRecommendedUpdate);

				switch (result.Status)
				{
					case LoadStatus.Error:
						RunOnUiThread(() =>
						{
							this.ForceClose(result.Message);
						});
						break;

					case LoadStatus.Update:
						RunOnUiThread(() =>
						{
							this.ShowUpdateNotification(result.Message, result.IsExtended);
						});
						break;

					case LoadStatus.Start:
						RunOnUiThread(this.ShowTabHostForm);
						break;
				}
			});
		}

		/// <summary>
		/// Загрузка в фоновом потоке
		/// </summary>
		/// <returns>Признак успешного завершения</returns>
		public static async Task<LoadResult> LoadBackgroundDataAsync(object sender, bool isCheckRecommendedUpdate)
		{
			// Captured before the load because DbIsInit is set to true further down. The init
			// metric event needs the state from before the pass.
			var isDbInit = AppSettings.DbIsInit;

			if (Util.IsOnline(sender))
			{
				// A failed config download with no earlier config ends the pass with an error.
				if (!await DownloadConfigAsync() || AppConfig.External == null)
				{
					return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка настройки приложения. Проверьте подключение к интернету" };
				}

				if (AppConfig.External.IsLockAppTask)
				{
					return new LoadResult { Status = LoadStatus.Error, Message = AppConfig.External.LockAppText };
				}

				// When the config asks for photo deletion, cached photos are dropped and images
				// are marked for refresh.
				if (AppSettings.DbIsInit && AppConfig.External.IsDeleteAllPhotoTask)
				{
					DatabaseHelper.DeleteAllPhoto();
					AppSettings.IsRefreshImage = true;
				}

				// Takes the build number from the last dotted part of the version name, so
				// "2.5.1234" gives 1234. A non-numeric tail makes Convert.ToInt32 throw.
				var currentBuild = Convert.ToInt32(AppSettings.Version.Substring(AppSettings.Version.LastIndexOf('.') + 1));
				var storeType = Util.GetAppStore(sender);
				// With no detected store, no update check is made. A required update wins over a
				// recommended one.
				if (storeType != AppStoreType.None)
				{
					if (UtilShared.GetUpdateMinBuild(storeType) > currentBuild)
					{
						return new LoadResult { Status = LoadStatus.Update, Message = AppConfig.External.UpdateNotification, IsExtended = false };
					}
					else if (isCheckRecommendedUpdate && UtilShared.GetUpdateMinBuildRecommended(storeType) > currentBuild)
					{
						return new LoadResult { Status = LoadStatus.Update, Message = AppConfig.External.UpdateNotification, IsExtended = true };
					}
				}

				if (AppSettings.DbIsInit && AppConfig.External.IsDeleteAllAddressTask)
				{
					DatabaseHelper.SaveAddressList(new List<Address>());
				}

				// Each list is fetched when the database is new, its revision is stale, or the
				// config forces it. A failed download is fatal only when there is no database yet,
				// so existing data is kept otherwise.
				if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.CityList) || AppSettings.Region.IsNull())
				{
					if (!await DownloadCityListAsync())
					{
						if (!AppSettings.DbIsInit)
						{
							return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления регионов. Проверьте подключение к интернету" };
						}
					}
				}

				// A nomenclature failure is also fatal when the config explicitly asks for the
				// refresh.
				if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.Nomenclature) || AppConfig.External.IsUpdateNomenclatureTask)
				{
					if (!await DownloadNomenclatureAsync())
					{
						if (!AppSettings.DbIsInit || AppConfig.External.IsUpdateNomenclatureTask)
						{
							return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления меню. Проверьте подключение к интернету" };
						}
					}
				}

				if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.TerminalList))
				{
					if (!await DownloadTerminalListAsync())
					{
						if (!AppSettings.DbIsInit) // Если не удалось загрузить, не страшно, можно работать с тем, что есть
						{
							return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления данных организации. Проверьте подключение к интернету" };
						}
					}
				}

				// The action list is loaded only when marketing actions are enabled.
				if (AppConfig.External.MarketingActionAvailable)
				{
					if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.ActionList))
					{
						if (!await DownloadActionListAsync())
						{
							if (!AppSettings.DbIsInit) // Если не удалось загрузить, не страшно, можно работать с тем, что есть
							{
								return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления данных организации. Проверьте подключение к интернету" };
							}
						}
					}
				}

				if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.OrganizationInfo))
				{
					if (!await DownloadOrganizationInfoAsync())
					{
						if (!AppSettings.DbIsInit) // Если не удалось загрузить, не страшно, можно работать с тем, что есть
						{
							return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления данных организации. Проверьте подключение к интернету" };
						}
					}
				}

				// Delivery intervals are loaded only for this app type.
				if (AppConfig.AppType == "befit")
				{
					if (!AppSettings.DbIsInit || AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.DeliveryIntervalList))
					{
						if (!await DownloadDeliveryIntervalListAsync())
						{
							if (!AppSettings.DbIsInit) // Если не удалось загрузить, не страшно, можно работать с тем, что есть
							{
								return new LoadResult { Status = LoadStatus.Error, Message = "Ошибка обновления данных организации. Проверьте подключение к интернету" };
							}
						}
					}
				}

				// The database is marked initialised only after every fatal check has passed.
				AppSettings.DbIsInit = true;
				AppSettings.StartAppWithoutInternet = false;
			}
			else
			{
				// Offline, the pass continues on cached data only if a config was loaded earlier;
				// otherwise it stops with an error.
				if (AppConfig.External == null)
				{
					return new LoadResult { Status = LoadStatus.Error, Message = "Отсутствует доступ к интернету" };
				}
				else
				{
					AppSettings.StartAppWithoutInternet = true;
				}
			}

			var cityList = DatabaseHelper.GetCityList();

			// With no region set, an empty city cache is reported to the server and ends the pass.
			// Otherwise the cached cities are used for region selection.
			if (AppSettings.Region.IsNull())
			{
				if (cityList == null || cityList.Count == 0)
				{
					ApiDeliveryWorker.SendError("Ошибка. Пустой Region из настроек", new[] { typeof(StartForm).GetType().ToString(), "LoadBackgroundAsync" });
					return new LoadResult { Status = LoadStatus.Error, Message = "Сервер недоступен. Попробуйте повторить позднее" };
				}
			}
			else
			{
				if (!cityList.Any(x => x.Region == AppSettings.Region))
				{
					// A region missing from the cached cities is reset to empty, so
					// ShowTabHostForm shows the region list.
					await AppSettings.UpdateRegion(string.Empty);
				}
			}

			#region Инициализация сервисов

			// Metrics are initialised when any analytics setting is present. The init event fires
			// only on a pass that began without an initialised database.
			if (AppConfig.External.FirebaseAnalitycs || AppConfig.FacebookAppId.IsNotNull() || AppConfig.External.AppsFlyerDevKey.IsNotNull())
			{
				Metrica.Init(AppDelegate.Sender);
			}
			if (!isDbInit && AppConfig.External.MetricaEventListInitApp)
			{
				Metrica.EventInitApp();
			}

			Maps.Init(AppConfig.External.GoogleMapsApiKey);
			#endregion

			if (AppConfig.External.OrderTypeRequired)
			{
				AppSettings.OrderTypeActive = OrderTypeEnum.None;
			}

			if (AppConfig.External.FreeProductAddBasketAuto)
			{
				DatabaseHelper.ClearRejectFreeProduct();
			}


			// Order comment and promo code are cleared on every successful start.
			AppSettings.OrderComment = string.Empty;
			AppSettings.PromoCode = string.Empty;
			return new LoadResult { Status = LoadStatus.Start };
		}

		public static async Task<bool> DownloadConfigAsync()
		{
			if (AppConfig.External != null)
			{
				// Reuses the loaded config when the last download is within ConfigDownloadGap
				// minutes and not in the future. For example, with a gap of 30, a download 10
				// minutes ago is reused, while a timestamp ahead of the clock forces a new
				// request.
				if ((DateTime.Now - AppSettings.ConfigExternalLastUpdate).TotalMinutes <= AppConfig.External.ConfigDownloadGap && DateTime.Now > AppSettings.ConfigExternalLastUpdate)
				{
					return true;
				}
			}

			var response = await ApiDeliveryWorker.GetConfigAsync();
			if (response != null)
			{
				AppSettings.UpdateConfigExternal(response);
				return true;
			}

			// A failed request still succeeds if an earlier config is held.
			if (AppConfig.External == null)
			{
				return false;
			}
			return true;
		}

		public static async Task<bool> DownloadCityListAsync()
        {
			var response = await ApiDeliveryWorker.GetCityListAsync();
			// The city list is saved before the regions are checked, so a later false return
			// leaves the saved cities in place but records no revision.
			if (response == null || !DatabaseHelper.SaveCityList(response.CityList))
            {
				return false;
            }

			var regionList = response.CityList
				.Where(x => x.Region.IsNotNull())
				.Select(x => x.Region)
				.Distinct().ToList();

			if (regionList == null || regionList.Count == 0)
			{
				return false;
			}

			// A stored region no longer in the response is cleared.
			if (AppSettings.Region.IsNotNull())
			{
				if (!regionList.Any(x => x == AppSettings.Region))
				{
					await AppSettings.UpdateRegion(string.Empty);
				}
			}

			// With exactly one region and none set, that region is selected.
			AppSettings.IsRegionMulty = regionList.Count > 1;
			if (AppSettings.Region.IsNull() && regionList.Count == 1)
			{
				await AppSettings.UpdateRegion(regionList.First());
			}

			// If the stored city is in the response, it and its region are reapplied; otherwise
			// the first city in the list becomes current.
			var currentCity = response.CityList.Where(x => x.Id == AppSettings.CityId);
			if (currentCity != null && currentCity.Any())
			{
				var region = currentCity.First()?.Region;
				if (region.IsNotNull())
				{
					await AppSettings.UpdateRegion(region);
				}

				AppSettings.UpdateCity(currentCity.First().Id, currentCity.First().Name, currentCity.First().Alias);
			}
			else if (response.CityList?.Any() == true)
			{
				AppSettings.UpdateCity(response.CityList.First().Id, response.CityList.First().Name, response.CityList.First().Alias);
			}

			// Counts only the cities in the current region. For example, two cities in that region
			// make IsCityMulty true.
			AppSettings.IsCityMulty = response.CityList.Count(x => x.Region.IsNotNull() && x.Region == AppSettings.Region) > 1;

			AppSettings.Update(AppSettings.RevisionClient, RevisionType.CityList, response.Revision);

			return true;
		}

		/// <summary>
		/// Departments, groups and products are saved in that order. Any failure or exception
		/// returns false before the revision is recorded, so the next pass tries again.
		/// </summary>
		private static async Task<bool> DownloadNomenclatureAsync()
		{
			var response = await ApiDeliveryWorker.GetNomenclatureAsync();

			try
			{
				if (response == null)
				{
					return false;
				}

				if (!await DatabaseHelper.SaveDepartmentListAsync(response.Nomenclature.DepartmentList))
				{
					return false;
				}

				AppSettings.IsDepartmentMulty = (response.Nomenclature?.DepartmentList?.Count ?? 0) > 1;

				if (!await DatabaseHelper.SaveGroupListAsync(response.Nomenclature.GroupList))
				{
					return false;
				}

				if (!await DatabaseHelper.SaveProductAsync(response.Nomenclature.ProductList))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return false;
			}

			AppSettings.IsRefreshImage = true;

			// A new menu clears the basket. The active department is kept if it still exists;
			// otherwise the first department is used, or Guid.Empty when there is none.
			DatabaseHelper.ClearBasket();
			if (!(response.Nomenclature?.DepartmentList?.Any(x => x.Id == AppSettings.DepartmentIdActive) == true))
			{
				await AppSettings.UpdateDepartmentAsync(response.Nomenclature?.DepartmentList?.FirstOrDefault()?.Id ?? Guid.Empty);
			}
			AppSettings.Update(AppSettings.RevisionClient, RevisionType.Nomenclature, response.Revision);

			return true;
		}

		public static async Task<bool> DownloadTerminalListAsync()
		{
			var response = await ApiDeliveryWorker.GetTerminalListAsync();
			if (response == null || !DatabaseHelper.SaveTerminalList(response.TerminalList))
			{
				return false;
			}

			if (AppSettings.Region.IsNotNull())
			{
				// Reapplies the current region against the newly saved terminals.
				await AppSettings.UpdateRegion(AppSettings.Region); // для проверки валидности адреса при Logout и т.д.
			}

			AppSettings.Update(AppSettings.RevisionClient, RevisionType.TerminalList, response.Revision);

			return true;
		}

		public static async Task<bool> DownloadActionListAsync()
		{
			var response = await ApiDeliveryWorker.GetActionListAsync();

			if (response == null || !DatabaseHelper.SaveActionList(response.ActionList))
			{
				return false;
			}

			// A new action list marks images for refresh.
			AppSettings.IsRefreshImage = true;
			AppSettings.Update(AppSettings.RevisionClient, RevisionType.ActionList, response.Revision);

			return true;
		}

		public static async Task<bool> DownloadOrganizationInfoAsync()
		{
			var response = await ApiDeliveryWorker.GetOrganizationInfoAsync();
			if (response == null || !DatabaseHelper.SaveOrganization(response.OrganizationInfo))
			{
				return false;
			}

			// Copies the organization phone into settings before recording the revision.
			AppSettings.OrganizationPhone = response.OrganizationInfo.Phone;
			AppSettings.Update(AppSettings.RevisionClient, RevisionType.OrganizationInfo, response.Revision);
			return true;
		}

		public static async Task<bool> DownloadDeliveryIntervalListAsync()
		{
			// Same pattern: save first, and record the revision only on success.
			var response = await ApiDeliveryWorker.GetDeliveryIntervalListAsync();
			if (response == null || !DatabaseHelper.SaveDeliveryIntervalList(response.DeliveryIntervalList))
			{
				return false;
			}
			AppSettings.Update(AppSettings.RevisionClient, RevisionType.DeliveryIntervalList, response.Revision);
			return true;
		}

		#endregion
	}
}
