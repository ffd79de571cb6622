/*
 * Shared data shapes and helpers for the delivery app. ApiOtherWorker builds page URLs from
 * AppConfig.External and fetches JSON lists of news, reviews and contacts from an external site.
 * It deserializes them into the nested Client* types, whose computed properties decode HTML, cut
 * text, parse ratings and dates and pull out ids, then maps them into News, Review and Contact.
 * Each fetch returns null when the URL is not configured, the status is not success or anything
 * throws. Sending a review first reads a sessid from the form page and then posts it with the
 * fields. FirebaseShared keeps the device push token, the server copy of it and the topic
 * subscription in line with the bonus-system settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;
using System.Web;
using Newtonsoft.Json;

namespace DeliveryMobile;
// --------------------- Shared -----------------------
// --------------------- Shared -----------------------
// --------------------- Shared -----------------------

#region SharedClasses

public class SmtpSettings
{
    /// <summary>
    /// Mail server settings read from JSON; each attribute fixes the lowercase key that its
    /// property is read from and written to.
    /// </summary>
    [JsonProperty("email")]
    public string Email { get; set; }
    [JsonProperty("user")]
    public string User { get; set; }
    [JsonProperty("pass")]
    public string Pass { get; set; }
    [JsonProperty("host")]
    public string Host { get; set; }
    [JsonProperty("port")]
    public int Port { get; set; }
    [JsonProperty("ssl")]
    public bool Ssl { get; set; }
}

/// <summary>
/// Carries one integer per reference list, under the JSON key named for that list; nothing in this
/// class interprets or compares the numbers.
/// </summary>
public class RevisionState
{
    [JsonProperty("cityList")]
    public int CityList { get; set; }
    [JsonProperty("streetList")]
    public int StreetList { get; set; }
    [JsonProperty("nomenclature")]
    public int Nomenclature { get; set; }
    [JsonProperty("terminalList")]
    public int TerminalList { get; set; }
    [JsonProperty("organizationInfo")]
    public int OrganizationInfo { get; set; }
    [JsonProperty("stopList")]
    public int StopList { get; set; }
    [JsonProperty("paymentTypeList")]
    public int PaymentTypeList { get; set; }
    [JsonProperty("workBreakList")]
    public int WorkBreakList { get; set; }
    [JsonProperty("actionList")]
    public int ActionList { get; set; }
    [JsonProperty("deliveryIntervalList")]
    public int DeliveryIntervalList { get; set; }
}

/// <summary>
/// Inherits whatever ApiDeliveryWorker.Request carries and adds the report fields below; Region is
/// written under a capitalised key, unlike every other key here.
/// </summary>
public class ErrorApp : ApiDeliveryWorker.Request
{
    [JsonProperty("subject")]
    public string Subject { get; set; }
    [JsonProperty("appName")]
    public string AppName { get; set; }
    [JsonProperty("packageName")]
    public string PackageName { get; set; }
    [JsonProperty("appVersion")]
    public string AppVersion { get; set; }
    [JsonProperty("appPlatform")]
    public string AppPlatform { get; set; }
    [JsonProperty("cityId")]
    public Guid CityId { get; set; }
    [JsonProperty("cityName")]
    public string CityName { get; set; }
    [JsonProperty("Region")]
    public string Region { get; set; }
    [JsonProperty("dbIsInit")]
    public bool DbIsInit { get; set; }
    [JsonProperty("login")]
    public string Login { get; set; }
    [JsonProperty("ownerPhone")]
    public string OwnerPhone { get; set; }
    [JsonProperty("ownerName")]
    public string OwnerName { get; set; }
    [JsonProperty("code")] 
    public string Code { get; set; }
    [JsonProperty("httpStatusCode")]
    public int HttpStatusCode { get; set; }
    [JsonProperty("message")] 
    public string Message { get; set; }
}

/// <summary>
/// Built by GetContactListAsync from ClientContact; CityId holds Guid.Empty when the contact's
/// preview text names no city found in the local list.
/// </summary>
public class Contact
{
        public string FullUrl { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Description { get; set; }
        public string MapSearch { get; set; }
        public Guid CityId { get; set; }
}

public class News
    {
        public string FullUrl { get; set; }
        public string Name { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
        public Guid? ImageId { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// True only when an image URL is present and a Guid could be parsed from its file name, so
        /// a picture with an ordinary file name counts as no image; JsonIgnore keeps this out of
        /// serialized data.
        /// </summary>
        [JsonIgnore]
        public bool IsImageExist
        {
            get
            {
                if (string.IsNullOrEmpty(ImageUrl))
                    return false;
                return (ImageId != null);
            }
        }
    }

/// <summary>
/// Filled by GetReviewListAsync; Date is DateTime.MinValue and Rate is 0 when the source values
/// cannot be parsed.
/// </summary>
public class Review
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public int Rate { get; set; }
        public string Text { get; set; }
        public int Order { get; set; }
    }
#endregion

#region SharedServices

// API для получения информации из других источников

public static class ApiOtherWorker
{
	private const string className = "ApiOtherWorker"; 
	
	/// <summary>
	/// Returns null, not an empty list, when the fetch fails, so callers must check for null;
	/// ImageUrl and ImageId both come from the same picture SRC.
	/// </summary>
	public static async Task<List<News>> GetNewsListAsync()
	{
		var list = await GetListAsync<ClientNews>(AppConfig.External?.OtherAccountNewsPartUrl);
		return list?.Select(x => new News
		{
			FullUrl = x.FullUrl,
			Name = x.Name,
			Date = x.Date,
			Description = x.Description,
			ImageId = x.ImageId,
			ImageUrl = x.Picture?.Url
		}).ToList();
	}

	// адрес страницы сайта: {OtherAccountApiUrl}{partUrl}; null, если адрес не задан в настройках
	private static string GetPageUrl(string partUrl)
	{
		var apiUrl = AppConfig.External?.OtherAccountApiUrl;
		if (UtilShared.IsNull(apiUrl) || UtilShared.IsNull(partUrl))
			return null;
		// Trimming both sides leaves exactly one slash at the join: a base of "x/" and a part of
		// "/news" give "x/news".
		return apiUrl.TrimEnd('/') + "/" + partUrl.TrimStart('/');
	}

	// список элементов (JSON) со страницы сайта; null, если страница недоступна
	private static async Task<List<T>> GetListAsync<T>(string partUrl)
	{
		var url = GetPageUrl(partUrl);
		if (url == null)
			return null;
		try
		{
			// A new client with the configured request timeout is made and disposed for each call.
			using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
			{
				var httpResponse = await client.GetAsync(new Uri(url));
				if (!httpResponse.IsSuccessStatusCode)
					return null;
				// The body must be a JSON array; an object or malformed text throws, and the catch
				// turns that into null just like a network failure.
				return JsonConvert.DeserializeObject<List<T>>(await httpResponse.Content.ReadAsStringAsync());
			}
		}
		catch (System.Exception)
		{
			return null;
		}
	}

	#region ClientNews
    /// <summary>
    /// Maps the external site's uppercase keys; the JsonIgnore properties below are derived and
    /// never read from JSON.
    /// </summary>
    public class ClientNews
    {
        [JsonProperty("DETAIL_PAGE_URL")]
        public string FullUrl { get; set; }
        [JsonProperty("NAME")]
        public string Name { get; set; }
        [JsonProperty("DISPLAY_ACTIVE_FROM")]
        public string Date { get; set; }
        [JsonProperty("PREVIEW_TEXT")]
        public string PreviewText { get; set; }
        [JsonProperty("PREVIEW_PICTURE")]
        public ClientPictureSrc Picture { get; set; }
        
        [JsonIgnore]
        public Guid? ImageId  { get {
                if (Picture == null)
                    return null;
                if (string.IsNullOrEmpty(Picture.Url))
                    return null;
                var gu = Picture.Url;
                var st = gu.LastIndexOf("/", StringComparison.Ordinal);
                var en = gu.LastIndexOf(".", StringComparison.Ordinal);
                if (st == gu.Length || en <= st)
                    return null;
                gu = gu.Substring(st + 1, en - st - 1);
                if (gu.Length != (new Guid()).ToString("N").Length)
                    return null;
                Guid? result;
                try
                {
                    result = new Guid(gu);
                }
                catch (System.Exception)
                {
                    result = null;
                }
                return result;
            }
        }
        [JsonIgnore]
        public string Description
        {
            get
            {
                try
                {
                    var r = HttpUtility.HtmlDecode(PreviewText);
                    // Cuts the decoded text at 255 characters and appends "...", so a
                    // 300-character text becomes 258 characters; a null preview ends in the catch
                    // and yields an empty string.
                    return r.Length <= 255 ? r : (r.Remove(255) + "...");
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
    
    public class ClientPictureSrc
    {
        [JsonProperty("SRC")]
        public string Url { get; set; }
    }
    #endregion
    
    #region ClientReview
    public class ClientReview
    {
        [JsonProperty("NAME")]
        public string Name { get; set; }
        [JsonProperty("DATE_ACTIVE_FROM")]
        public string DateActiveForm { get; set; }
        [JsonProperty("PREVIEW_TEXT")]
        public string PreviewText { get; set; }
        [JsonProperty("PROPERTIES")]
        public ClientReviewProperties Properties { get; set; }
        /// <summary>
        /// Yields 0 when any link of PROPERTIES.prop_mark.VALUE is missing or empty, or when the
        /// value is not an integer: "5" gives 5, "five" gives 0.
        /// </summary>
        [JsonIgnore]
        public int Rate
        {
            get
            {
                int result;
                if (Properties != null)
                    if (Properties.PropMark != null)
                        if (!string.IsNullOrEmpty(Properties.PropMark.Value))
                        {
                            try
                            {
                                result = int.Parse(Properties.PropMark.Value);
                            }
                            catch (System.Exception)
                            {
                                result = 0;
                            }
                        }
                        else
                            return 0;
                    else
                        return 0;
                else
                    return 0;
                return result;
            }
        }
        [JsonIgnore]
        public DateTime Date
        {
            get
            {
                try
                {
                    // Accepts only a two-digit day, a dot, a two-digit month, a dot and a
                    // four-digit year; a null value, another layout or an added time part all give
                    // DateTime.MinValue.
                    return DateTime.ParseExact(DateActiveForm, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                }
                catch (System.Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }
        [JsonIgnore]
        public string Text
        {
            get
            {
                try
                {
                    var r = HttpUtility.HtmlDecode(PreviewText);
                    // Same decoding as the news description, but the limit is 500 characters
                    // before "..." is appended.
                    return r.Length <= 500 ? r : (r.Remove(500) + "...");
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }

        public class ClientReviewProperties
        {
            [JsonProperty("prop_mark")]
            public ClientReviewPropMark PropMark { get; set; }
        }
        public class ClientReviewPropMark
        {
            [JsonProperty("VALUE")]
            public string Value { get; set; }
        }
    }
    #endregion
    
    #region ClientContact
    public class ClientContact
    {
        [JsonProperty("NAME")]
        public string NameOr { get; set; }
        [JsonProperty("DETAIL_TEXT")]
        public string DetailText { get; set; }
        [JsonProperty("PREVIEW_TEXT")]
        public string PreviewText { get; set; }
        [JsonProperty("PROPERTIES")]
        public ClientContactProperties Properties { get; set; }
        [JsonIgnore]
        public string Name => StrClear(HttpUtility.HtmlDecode(NameOr));
        [JsonIgnore]
        public string Description
        {
            get
            {
                try
                {
                    var r = StrClear(HttpUtility.HtmlDecode(DetailText));
                    return r.Length <= 255 ? r : (r.Remove(255) + "...");
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }

        [JsonIgnore]
        public string MapSearch => StrClear(HttpUtility.HtmlDecode(PreviewText));

        [JsonIgnore]
        public Guid? CityId
        {
            get
            {
                // Takes the preview text up to its first comma and then the part after the first
                // dot in that prefix, trims it, and compares it without regard to case against the
                // aliases of the cities in the local database. For example, "c. Northtown, 1 Main
                // st" yields "Northtown". A prefix with no dot, or with a dot as its last
                // character, gives null. Each read queries the city list again.
                var x = PreviewText?.IndexOf(",", StringComparison.Ordinal) ?? -1;
                if (x < 0)
                    return null;
                var s = PreviewText.Substring(0, x);
                x = s.IndexOf(".", StringComparison.Ordinal);
                if (x < 0 || x + 1 >= s.Length)
                    return null;
                s = s.Substring(x + 1).Trim();
                var list = DatabaseHelper.GetCityList();
                x = list.FindIndex(c => c.Alias.ToLower() == s.ToLower());
                if (x < 0)
                    return null;
                return list[x].Id;
            }
        }
        
        public static string StrClear(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            value = value.Trim();
            // Each loop repeats until no match is left, because one Replace pass can leave new
            // pairs behind: four spaces become two on the first pass and one on the second.
            while (value.IndexOf("  ", StringComparison.Ordinal) >= 0)
                value = value.Replace("  ", " ");
            while (value.IndexOf("\r\n\r\n", StringComparison.Ordinal) >= 0)
                value = value.Replace("\r\n\r\n", "\r\n");
            while (value.IndexOf("\r\n \r\n", StringComparison.Ordinal) >= 0)
                value = value.Replace("\r\n \r\n", "\r\n");
            while (value.IndexOf("\r\n ", StringComparison.Ordinal) >= 0)
                value = value.Replace("\r\n ", "\r\n");
            // Tabs are removed only after spaces have been collapsed.
            value = value.Replace("\t", string.Empty);
            // These replacements run after HtmlDecode, so double-encoded text such as "&amp;amp;"
            // is decoded to "&amp;" by HtmlDecode and then to "&" here.
            value = value.Replace("&amp;", "&")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'");
            return value;
        }

        [JsonIgnore]
        public string Phone
        {
            get
            {
                // Any missing link of PROPERTIES.prop_phone.VALUE.TEXT, or an empty text, gives an
                // empty string rather than null.
                if (Properties != null)
                    if (Properties.PropPhone != null)
                        if (Properties.PropPhone.Value != null)
                            if (!string.IsNullOrEmpty(Properties.PropPhone.Value.Text))
                            {
                                var s = Properties.PropPhone.Value.Text.Trim();
                                // Removes every space, line break and tab, so " +1 234 56 78 "
                                // becomes "+12345678".
                                while (s.IndexOf(" ", StringComparison.Ordinal) >= 0)
                                    s = s.Replace(" ", string.Empty);
                                while (s.IndexOf("\r\n", StringComparison.Ordinal) >= 0)
                                    s = s.Replace("\r\n", string.Empty);
                                while (s.IndexOf("\t", StringComparison.Ordinal) >= 0)
                                    s = s.Replace("\t", string.Empty);
                                return s;
                            }
                            else
                                return string.Empty;
                        else
                            return string.Empty;
                    else
                        return string.Empty;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// These nested types mirror the JSON nesting PROPERTIES.prop_phone.VALUE.TEXT.
        /// </summary>
        public class ClientContactProperties
        {
            [JsonProperty("prop_phone")]
            public ClientReviewPropPhone PropPhone { get; set; }
        }
        public class ClientReviewPropPhone
        {
            [JsonProperty("VALUE")]
            public ClientReviewPropPhoneValue Value { get; set; }
        }
        public class ClientReviewPropPhoneValue
        {
            [JsonProperty("TEXT")]
            public string Text { get; set; }
        }
    }
    #endregion

    /// <summary>
    /// Scrapes the hidden sessid input from the form HTML. It finds id="sessid", walks back to the
    /// nearest "&lt;input" without regard to case, and cuts the tag at the next "/&gt;". It then
    /// returns the text between value=" and the following quote, so a tag ending in value="abc"
    /// /&gt; yields "abc". It returns null as soon as any piece is missing or empty.
    /// </summary>
    private static string ParseSessId(string result)
	{
		if (string.IsNullOrEmpty(result))
			return null;
		if (string.IsNullOrEmpty(result.Trim()))
			return null;
		var html = result;
		// input type="hidden" name="sessid" id="sessid" value="..." 
		var x = html.IndexOf(@"id=""sessid""");
		// Position 0 is rejected along with absence, since an input tag has to come before the id
		// attribute.
		if (x < 1)
			return null;
		var i = x;
		while(i > 0 && html.Substring(i, 6).ToLower() != "<input".ToLower())
			i--;
		if (i == 0)
			return null;
		html = html.Substring(i).Trim();
		x = html.IndexOf(@"/>");
		if (x < 0 || x + 2 >= html.Length)
			return null;
		html = html.Substring(0, x).Trim();
		if (string.IsNullOrEmpty(html))
			return null;
		x = html.IndexOf(@"value=""");
		if (x < 0)
			return null;
		html = html.Substring(x + @"value=""".Length).Trim();
		if (string.IsNullOrEmpty(html))
			return null;
		x = html.IndexOf(@"""");
		if (x < 0)
			return null;
		html = html.Substring(0, x).Trim();
		if (string.IsNullOrEmpty(html))
			return null;
		return html;
	}
	
	/// <summary>
	/// Returns true only when the sessid was found, the POST succeeded and its JSON body has
	/// success set to true. A missing URL or sessid, a failed status, a non-JSON body or any
	/// exception all give false. Null strings are sent as empty form fields.
	/// </summary>
	public static async Task<bool> SendReviewAsync(string name, string phone, int rate, string text)
	{
		var url = GetPageUrl(AppConfig.External?.OtherAccountSendReviewPartUrl);
		if (url == null)
			return false;
		try
		{
			using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
			{
				// форма отзыва: сначала sessid со страницы, затем отправка полей формы
				var sessId = ParseSessId(await client.GetStringAsync(new Uri(url)));
				if (UtilShared.IsNull(sessId))
					return false;
				var content = new FormUrlEncodedContent(new Dictionary<string, string>
				{
					{ "sessid", sessId },
					{ "name", name ?? string.Empty },
					{ "phone", phone ?? string.Empty },
					{ "rate", rate.ToString() },
					{ "text", text ?? string.Empty }
				});
				var httpResponse = await client.PostAsync(new Uri(url), content);
				if (!httpResponse.IsSuccessStatusCode)
					return false;
				// The anonymous template fixes the expected shape; a body without a success key
				// leaves it false.
				var result = JsonConvert.DeserializeAnonymousType(await httpResponse.Content.ReadAsStringAsync(), new { success = false });
				return result != null && result.success;
			}
		}
		catch (System.Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Same null-on-failure rule as the news list; each ClientReview property has already fallen
	/// back to its default when parsing failed.
	/// </summary>
	public static async Task<List<Review>> GetReviewListAsync()
	{
		var list = await GetListAsync<ClientReview>(AppConfig.External?.OtherAccountReviewPartUrl);
		return list?.Select(x => new Review
		{
			Name = x.Name,
			Date = x.Date,
			Rate = x.Rate,
			Text = x.Text
		}).ToList();
	}

	public static async Task<List<Contact>> GetContactListAsync(Guid cityId)
	{
		var list = await GetListAsync<ClientContact>(AppConfig.External?.OtherAccountContactPartUrl);
		// контакты своего города и контакты без города
		return list?.Select(x => new { Item = x, CityId = x.CityId })
			.Where(x => cityId == Guid.Empty || x.CityId == null || x.CityId == cityId)
			.Select(x => new Contact
			{
				Name = x.Item.Name,
				Phone = x.Item.Phone,
				Description = x.Item.Description,
				MapSearch = x.Item.MapSearch,
				CityId = x.CityId ?? Guid.Empty
			}).ToList();
	}
}

// Для работы с API Доставки

public class ErrorResponse
    {
	    /// <summary>
	    /// Unlike ErrorApp, this class has no JsonProperty attributes, so Newtonsoft matches JSON
	    /// keys to these property names without regard to case when reading.
	    /// </summary>
	    public string Code { get; set; }
	    public string Description { get; set; }
	    public int HttpStatusCode { get; set; }
	    public string Message { get; set; }
    }
#endregion

#region SharedHelpers

// Для FCM

public static class FirebaseShared
{
	/// <summary>
	/// The fetched token is stored locally before it is checked, so an empty token overwrites the
	/// local copy and then ends the call. PushTokenServer changes only after the server confirms
	/// the update or delete. A failed call leaves it as it was, so the next run tries again. The
	/// context is used only by the final UpdateToken call.
	/// </summary>
	public static async Task UpdatePushToken(object context = null)
	{
		var token = await FirebaseHelper.GetTokenAsync();
		AppSettings.PushTokenLocal = token;

		if (UtilShared.IsNull(token))
			return;

		if (AppSettings.BonusSystem.IsActive && AppSettings.BonusSystem.ShouldReceivePromoActionsInfo)
		{
			SubscribeToTopic();
			
			// The server is contacted only when the token has changed since it last accepted one;
			// the old token is passed along with the new one, so a change from T1 to T2 sends
			// both.
			var r = token != AppSettings.PushTokenServer;
			if(r)
				r = await DeliveryHelper.UpdatePushTokenAsync(AppSettings.OwnerPhoneFull?.Replace("+", ""), token, 
					AppSettings.PushTokenServer);
			if(r)
				AppSettings.PushTokenServer = token;
		}
		else
		{
			UnsubscribeFromTopic();
			
			// Deletion is attempted only if a server token was recorded, and it clears the record
			// only on success.
			var r = UtilShared.IsNotNull(AppSettings.PushTokenServer);
			if(r)
				r = await DeliveryHelper.DeletePushTokenAsync(AppSettings.OwnerPhoneFull?.Replace("+", ""), 
					AppSettings.PushTokenServer);
			if (r)
				AppSettings.PushTokenServer = string.Empty;
		}

		// The token is passed to UpdateToken only when a dev key is configured.
		if (AppConfig.External != null && UtilShared.IsNotNull(AppConfig.External.AppsFlyerDevKey))
			AppsFlyer.UpdateToken(context, token);
	}

	static void SubscribeToTopic()
	{
		FirebaseHelper.SubscribeToTopic(GetNotificationSubscribeTopic());
	}

	static void UnsubscribeFromTopic()
	{
		FirebaseHelper.UnsubscribeFromTopic(GetNotificationSubscribeTopic());
	}

	static string GetNotificationSubscribeTopic()
	{
		// Falls back to a fixed topic name when none is configured, so subscribe and unsubscribe
		// always use the same topic.
		return UtilShared.IsNotNull(AppConfig.NotificationSubscribeTopic) ? AppConfig.NotificationSubscribeTopic : "com.melvanor.dm.alvavio";
	}
}

// Класс сообщений

public class Message
{
	/// <summary>
	/// The private backing value is what gets serialized under "id". The first read of Id creates
	/// and stores a Guid when none was set. Repeated reads therefore return the same value, and a
	/// message read without an id keeps the generated one when it is written out again.
	/// </summary>
	[JsonProperty("id")]
	Guid? IdSave { get; set; }
	
	public Guid Id
	{
		get => IdSave ??= Guid.NewGuid();
		set => IdSave = value;
	}
	public DateTime Date { get; set; }
	public string Title { get; set; }
	public string Body { get; set; }
	public string Url { get; set; }
	public string Type { get; set; }
	public Guid? OrderId { get; set; }
	public string OrderStatus { get; set; }
	public ApiDeliveryWorker.State OrderState { get; set; }
}

#endregion
