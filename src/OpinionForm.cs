/*
 * Collects feedback on one order: a 0–5 star rating, a comment, and a positive or negative mark
 * for each survey question. OnCreate reads the order id, order number and any previously saved
 * opinion from the intent, then OnCreateView restores the rating and comment and loads the
 * questions. LoadSurveyList applies saved marks, and AddSurvey builds the views for each question.
 * Each mark image carries its question index as a tag, so the click handlers can update surveyList
 * and use GetImageView to find the opposite mark. SendOpinionAsync writes the opinion into local
 * history first, then posts it when online and closes the form with Ok on success.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
	[Activity(Label = "Отзыв", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class OpinionForm : Activity
	{
		/// <summary>
		/// The numeric values are child indexes. Positive (0) and Negative (1) match the order in
		/// which AddSurvey adds the two halves of a question row, and GetImageView relies on this.
		/// </summary>
		private enum ImageKind
		{
			Positive,
			Negative
		}

		private EditText eComment;
		private Button btnSend;
		private ImageButton btnClose;
		private TextView lblTitle;
		private TextView lblRate;
		private ImageView imgRate1;
		private ImageView imgRate2;
		private ImageView imgRate3;
		private ImageView imgRate4;
		private ImageView imgRate5;
		private LinearLayout vSurveyList;
		private RelativeLayout vBusy;
		private ImageView pbBusy;

		public static OpinionForm self;
		private Guid orderId;
		private string orderNumber;
		private List<SurveyItem> surveyList;
		/// <summary>
		/// Number of yellow stars, from 0 to 5. It is restored from the saved opinion or the config
		/// default, and sent as the overall rating.
		/// </summary>
		private int rate;
		/// <summary>
		/// Opinion passed in as JSON. It is null when the extra is missing or cannot be parsed, and
		/// then no comment or marks are restored.
		/// </summary>
		private DeliveryOpinion opinionSave;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.opinion_form);
			//
			if (Util.IsLight(AppColor.StatusBarBG))
			{
				if ((int)Build.VERSION.SdkInt > 23)
				{
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
				}
				else
				{
					Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
				}
			}
			Util.UtilContext = this;
			//
			var svBase = FindViewById<ScrollView>(Resource.Id.svBase);
			btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
			lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
			vSurveyList = FindViewById<LinearLayout>(Resource.Id.vSurveyList);
			vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
			pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
			eComment = FindViewById<EditText>(Resource.Id.eComment);
			lblRate = FindViewById<TextView>(Resource.Id.lblRate);
			imgRate1 = FindViewById<ImageView>(Resource.Id.imgRate1);
			imgRate2 = FindViewById<ImageView>(Resource.Id.imgRate2);
			imgRate3 = FindViewById<ImageView>(Resource.Id.imgRate3);
			imgRate4 = FindViewById<ImageView>(Resource.Id.imgRate4);
			imgRate5 = FindViewById<ImageView>(Resource.Id.imgRate5);
			btnSend = FindViewById<Button>(Resource.Id.btnSend);
			var pHide = FindViewById<LinearLayout>(Resource.Id.svBaseContent);
			pbBusy.SetColor(AppColor.FormText);
			// Tapping the scroll content outside the inputs hides the keyboard and drops focus
			// from the comment field.
			pHide.Click += (sender, e) =>
			{
				Util.HideKeyboard(this);
				var view = pHide.FindFocus();
				if (view != null)
				{
					view.ClearFocus();
				}
			};
			//
			try
			{
				// A missing or malformed id becomes Guid.Empty, and the form is then closed as
				// cancelled.
				orderId = new Guid(Intent.GetStringExtra("paramOrderId"));
			}
			catch
			{
				orderId = Guid.Empty;
			}
			if (orderId == Guid.Empty)
			{
				CloseForm(false);
			}
			orderNumber = Intent.GetStringExtra("paramOrderNumber");
			try
			{
				opinionSave = JsonConvert.DeserializeObject<DeliveryOpinion>(Intent.GetStringExtra("paramOpinion"));
			}
			catch
			{
				opinionSave = null;
			}
			imgRate1.Click += (sender, e) =>
			{
				// Tapping the star that equals the current rating lowers it by one, while any
				// other star sets the rating to that star. For example, with rate 3, tapping star
				// 3 gives 2 and tapping star 5 gives 5. Star 1 therefore toggles between 0 and 1.
				rate = rate == 1 ? 0 : 1;
				SetRate();
			};
			imgRate2.Click += (sender, e) => 
			{
				rate = rate == 2 ? 1 : 2;
				SetRate();
			};
			imgRate3.Click += (sender, e) => 
			{
				rate = rate == 3 ? 2 : 3;
				SetRate();
			};
			imgRate4.Click += (sender, e) => 
			{
				rate = rate == 4 ? 3 : 4;
				SetRate();
			};
			imgRate5.Click += (sender, e) => 
			{
				rate = rate == 5 ? 4 : 5;
				SetRate();
			};
			btnClose.Click += (sender, e) => CloseForm(false);
			btnSend.Click += SendOpinionAsync;
			// Gives initial focus to the survey container, so the comment field does not start
			// focused.
			vSurveyList.RequestFocus();
			eComment.FocusChange += (sender, e) =>
			{
				if (e.HasFocus)
				{
					// After 400 ms, scrolls so the comment field's top edge reaches the top of the
					// scroll view.
					svBase.PostDelayed(new Action(() => 
					{
						svBase.SmoothScrollTo(0, (sender as EditText).Top);	
					}), 400);
				}
			};
			//
			eComment.SetHint("Комментарий…");
			OnCreateView();
		}

		private void CloseForm(bool result)
		{
			if (result)
			{
				SetResult(Result.Ok);
			}
			else
			{
				SetResult(Result.Canceled);
			}
			Finish();
			OverridePendingTransition(0, Resource.Animation.slide_from_top);
		}

		private void SetRate()
		{
			// Star n is yellow when rate >= n. For example, rate 3 colours stars 1 to 3 and leaves
			// 4 and 5 gray.
			imgRate1.SetImageResource(rate < 1 ? Resource.Drawable.img_star_gray : Resource.Drawable.img_star_yellow);
			imgRate2.SetImageResource(rate < 2 ? Resource.Drawable.img_star_gray : Resource.Drawable.img_star_yellow);
			imgRate3.SetImageResource(rate < 3 ? Resource.Drawable.img_star_gray : Resource.Drawable.img_star_yellow);
			imgRate4.SetImageResource(rate < 4 ? Resource.Drawable.img_star_gray : Resource.Drawable.img_star_yellow);
			imgRate5.SetImageResource(rate < 5 ? Resource.Drawable.img_star_gray : Resource.Drawable.img_star_yellow);
		}

		private void StartBusy()
		{
			vBusy.SetVisible(true, true);
			pbBusy.StartProgressBar();
		}

		private void StopBusy()
		{
			vBusy.SetHidden(true);
			pbBusy.StopProgressBar();
		}

		/// <summary>
		/// Appends to vSurveyList the views for question index. A type header is added only when
		/// the type differs from the previous question, so consecutive questions of one type share
		/// a header. Then come the question text and a row tagged with the index, holding two equal
		/// halves with the positive and negative images.
		/// </summary>
		private void AddSurvey(int index)
		{
			var currDensityBuffer = Resources.DisplayMetrics.Density;
			// Converts dp to pixels with the screen density. For example, 24 dp at density 2.0
			// gives 48 px, and the later 42 dp gives 84 px.
			var dp = (int)(24 * currDensityBuffer);
			//
			if (index == 0 || surveyList[index - 1].Type != surveyList[index].Type)
			{
				var imgType = new ImageView(this);
				dp = (int)(24 * currDensityBuffer);
				imgType.LayoutParameters = new ViewGroup.LayoutParams(dp, dp);
				imgType.SetPadding(5, 5, 5, 5);
				//
				var lblType = new TextView(this);
				lblType.SetPadding(5, 0, 0, 0);
				lblType.Alpha = 0.7f;
				Util.SetTextFontBold(AppConfig.FontSizeButtonListCell, lblType);
				Util.SetTextColor(AppColor.FormText, lblType);
				switch (surveyList[index].Type)
				{
					case "Courier":
						imgType.SetImage(Resource.Drawable.img_type_courier);
						lblType.Text = "Курьер".ToUpper();
						break;
					case "DeliveryOperator":
						imgType.SetImage(Resource.Drawable.img_type_operator);
						lblType.Text = "Оператор".ToUpper();
						break;
					case "DeliveryFood":
						imgType.SetImage(Resource.Drawable.img_type_food);
						lblType.Text = "Кухня".ToUpper();
						break;
					// Any type other than the three named ones is shown under the general header.
					default:
						imgType.SetImage(Resource.Drawable.img_type_restaurant);
						lblType.Text = "Общие".ToUpper();
						break;
				}
				//
				var vType = new LinearLayout(this);
				vType.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
				vType.Orientation = Orientation.Horizontal;
				vType.SetGravity(GravityFlags.CenterVertical);
				vType.AddView(imgType);
				vType.AddView(lblType);
				vSurveyList.AddView(vType);
			}
			//
			var lblText = new TextView(this);
			lblText.Text = surveyList[index].Question;
			lblText.Alpha = 0.6f;
			lblText.SetPadding(5, 5, 0, 0);
			Util.SetTextFont(AppConfig.FontSizeSmall, lblText);
			Util.SetTextColor(AppColor.FormText, lblText);
			vSurveyList.AddView(lblText);
			//
			var vItems = new LinearLayout(this);
			vItems.SetPadding(0, 5, 0, 15);
			vItems.Orientation = Orientation.Horizontal;
			vItems.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			// The index tag is how GetImageView finds this row later. Header rows are also
			// LinearLayouts but have no tag, so they are skipped.
			vItems.Tag = index;
			//
			var vItemParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			// Both halves share these params with weight 1, so they split the row width equally
			// and each centres its image.
			vItemParams.Weight = 1;
			var vPositive = new LinearLayout(this);
			vPositive.Orientation = Orientation.Horizontal;
			vPositive.SetGravity(GravityFlags.CenterHorizontal);
			vPositive.LayoutParameters = vItemParams;
			vPositive.RequestLayout();
			var vNegative = new LinearLayout(this);
			vNegative.Orientation = Orientation.Horizontal;
			vNegative.SetGravity(GravityFlags.CenterHorizontal);
			vNegative.LayoutParameters = vItemParams;
			vNegative.RequestLayout();
			//
			dp = (int)(42 * currDensityBuffer);
			var imgPositive = new ImageView(this);
			imgPositive.LayoutParameters = new ViewGroup.LayoutParams(dp, dp);
			if (!surveyList[index].Positive)
			{
				imgPositive.SetImage(Resource.Drawable.img_mark_big_positive);
			}
			else
			{
				imgPositive.SetImage(Resource.Drawable.img_mark_big_positive_active);
			}
			imgPositive.Click += imgPositiveClick;
			imgPositive.Tag = index;
			//
			var imgNegative = new ImageView(this);
			imgNegative.LayoutParameters = new ViewGroup.LayoutParams(dp, dp);
			if (!surveyList[index].Negative)
			{
				imgNegative.SetImage(Resource.Drawable.img_mark_big_negative);
			}
			else
			{
				imgNegative.SetImage(Resource.Drawable.img_mark_big_negative_active);
			}
			imgNegative.Click += imgNegativeClick;
			imgNegative.Tag = index;
			//
			vPositive.AddView(imgPositive);
			vNegative.AddView(imgNegative);
			vItems.AddView(vPositive);
			vItems.AddView(vNegative);
			vSurveyList.AddView(vItems);
		}

		private void imgPositiveClick(object sender, EventArgs e)
		{
			var img = (ImageView)sender;
			var index = Convert.ToInt16(img.Tag);
			// Setting positive clears the same question's negative mark and icon, so at most one
			// mark is active. Tapping an active mark turns it off and leaves the question
			// unanswered.
			if (!surveyList[index].Positive)
			{
				surveyList[index].Positive = true;
				img.SetImage(Resource.Drawable.img_mark_big_positive_active);
				var imgChecker = GetImageView(index, ImageKind.Negative);
				if (imgChecker != null)
				{
					surveyList[index].Negative = false;
					imgChecker.SetImage(Resource.Drawable.img_mark_big_negative);
				}
			}
			else
			{
				surveyList[index].Positive = false;
				img.SetImage(Resource.Drawable.img_mark_big_positive);
			}
		}

		private void imgNegativeClick(object sender, EventArgs e)
		{
			var img = (ImageView)sender;
			var index = Convert.ToInt16(img.Tag);
			// Mirror of imgPositiveClick: setting negative clears the positive mark found through
			// GetImageView.
			if (!surveyList[index].Negative)
			{
				surveyList[index].Negative = true;
				img.SetImage(Resource.Drawable.img_mark_big_negative_active);
				var imgChecker = GetImageView(index, ImageKind.Positive);
				if (imgChecker != null)
				{
					surveyList[index].Positive = false;
					imgChecker.SetImage(Resource.Drawable.img_mark_big_positive);
				}
			}
			else
			{
				surveyList[index].Negative = false;
				img.SetImage(Resource.Drawable.img_mark_big_negative);
			}
		}

		/// <summary>
		/// Scans vSurveyList for the LinearLayout whose tag equals index. It checks that the row
		/// has exactly two LinearLayout halves, each holding one ImageView. It then returns the
		/// image in the half selected by markType, or null when no row matches.
		/// </summary>
		private ImageView GetImageView(int index, ImageKind markType)
		{
			for (int i = 0; i < vSurveyList.ChildCount; i++)
			{
				if (vSurveyList.GetChildAt(i) is LinearLayout && vSurveyList.GetChildAt(i).Tag != null
				    && Convert.ToInt16(vSurveyList.GetChildAt(i).Tag) == index)
				{
					var item = vSurveyList.GetChildAt(i) as LinearLayout;
					if (item.ChildCount == 2 && item.GetChildAt(0) is LinearLayout && item.GetChildAt(1) is LinearLayout)
					{
						var itemPositive = item.GetChildAt(0) as LinearLayout;
						var itemNegative = item.GetChildAt(1) as LinearLayout;
						if (itemPositive.ChildCount == 1 && itemNegative.ChildCount == 1 && itemPositive.GetChildAt(0) is ImageView && itemNegative.GetChildAt(0) is ImageView)
						{
							return (item.GetChildAt((int)markType) as LinearLayout).GetChildAt(0) as ImageView;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Restores the saved comment and rating, then loads the survey. StopBusy sits in finally,
		/// so the busy overlay is removed whether or not the request succeeds.
		/// </summary>
		private async void OnCreateView()
		{
			Util.SetTextFont(AppConfig.FontSizeFormTitle, lblTitle);
			Util.SetTextFont(AppConfig.FontSizeMedium, eComment);
			Util.SetTextFont(AppConfig.FontSizeSmall, btnSend);
			Util.SetTextFont(AppConfig.FontSizeSmall, lblRate);
			//
			lblTitle.SetText(UtilShared.ToUpper("Оставить отзыв", AppConfig.CaptionTextUpper));
			lblRate.SetText("Общая оценка");
			btnSend.SetText("Отправить".ToUpper());
			//
			if (opinionSave != null && UtilShared.IsNotNull(opinionSave.Comment))
			{
				eComment.Text = opinionSave.Comment;
			}
			if (opinionSave != null)
			{
				// A saved opinion's rating takes precedence over the configured default rating.
				rate = opinionSave.Rate;
			}
			else
			{
				rate = AppConfig.External.FeedbackRankDefault;
			}
			SetRate();
			//
			StartBusy();
			try
			{	
				surveyList = await ApiDeliveryWorker.GetSurveyListAsync(orderId);	
				LoadSurveyList();	
			}
			finally
			{
				StopBusy();
			}
		}

		private void LoadSurveyList()
		{
			// The list is hidden for a null or empty survey, and the IsVisible check then skips
			// building any rows.
			vSurveyList.SetVisible(surveyList != null && surveyList.Count > 0, true);
			if (vSurveyList.IsVisible())
			{
				for (int i = 0; i < surveyList.Count; i++)
				{
					if (opinionSave != null && opinionSave.Marks != null)
					{
						// Saved marks are matched by survey item id. Negative is looked up only
						// when the question is not positive, so a restored question never has both
						// marks.
						surveyList[i].Positive = opinionSave.Marks.Exists(x => x.SurveyItemId == surveyList[i].Id && x.Mark == DeliveryOpinionMark.MarkType.Positive);
						if (!surveyList[i].Positive)
						{
							surveyList[i].Negative = opinionSave.Marks.Exists(x => x.SurveyItemId == surveyList[i].Id && x.Mark == DeliveryOpinionMark.MarkType.Negative);
						}
					}
					AddSurvey(i);
				}
			}
		}

		private async void SendOpinionAsync(object sender, EventArgs e)
		{
			// Each question contributes at most one mark, with positive taking precedence.
			// Unanswered questions are left out.
			var markList = new List<DeliveryOpinionMark>();
			if (surveyList != null)
			{
				foreach (var survey in surveyList)
				{
					if (survey.Positive)
					{
						markList.Add(new DeliveryOpinionMark(survey.Id, DeliveryOpinionMark.MarkType.Positive, survey));
						continue;
					}
					if (survey.Negative)
					{
						markList.Add(new DeliveryOpinionMark(survey.Id, DeliveryOpinionMark.MarkType.Negative, survey));
						continue;
					}
				}
			}
			// At least one answered question is required. The rating and comment alone are not
			// sent.
			if (markList.Count == 0)
			{
				Util.ToastShow("Необходимо ответить на один из вопросов", ToastLength.Short, this);
				return;
			}
			//
			var opinion = new DeliveryOpinion(orderId, markList) 
			{ 
				Comment = eComment.Text, 
				Rate = rate, 
				Phone = AppSettings.OwnerPhoneFull, 
				Name = AppSettings.OwnerName, 
				OrderNumber = orderNumber 
			};
			//
			var historyList = DatabaseHelper.GetHistoryList(true);
			var historyIndex = historyList.FindIndex(x => x.OrderId == orderId);
			if (historyIndex >= 0)
			{
				historyList[historyIndex].Opinion = opinion;
				DatabaseHelper.SaveHistoryList(historyList);
				AppDelegate.Sender?.RaiseEventChangeOrder(historyList[historyIndex], AppProcessStatusType.Success);
			}
			//
			if (!Util.IsOnline(this))
			{
				Util.ToastShow("Отсутствует подключение", ToastLength.Short, this);
				return;
			}
			StartBusy();
			bool result = true;
			try
			{
				result = await ApiDeliveryWorker.SendDeliveryOpinionAsync(opinion);
			}
			finally
			{
				StopBusy();
			}
			//
			if (result)
			{
				Util.ToastShow("Ваш отзыв принят. Спасибо", ToastLength.Short, this);
				if (historyIndex >= 0)
				{
					// The history entry holds the same opinion object that was sent. It is marked
					// as sent and saved again only after the server accepts it, and
					// CloseForm(true) then returns Ok to the caller.
					historyList[historyIndex].Opinion.IsSend = true;
					DatabaseHelper.SaveHistoryList(historyList);
					AppDelegate.Sender?.RaiseEventChangeOrder(historyList[historyIndex], AppProcessStatusType.Success);
				}
				CloseForm(true);
			}
			else
			{
				Util.ToastShow("Не удалось отправить отзыв. Попробуйте повторить позднее", ToastLength.Short, this);
			}
		}
	}
}
