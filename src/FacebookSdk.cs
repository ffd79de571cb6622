/*
 * Wraps the Facebook app-events logger. Init turns on event logging for the application with the
 * given key. NewEvent copies string parameters into a Bundle and logs a named event. Both return
 * false on a null argument or a thrown exception.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.App;
using Xamarin.Facebook.AppEvents;

namespace DeliveryMobile
{
	/// <summary>
	/// Аналитика Facebook
	/// </summary>
	public static class FacebookSdk
	{
		// Инициализатор 
		public static Boolean Init(Object context, String apiKey)
		{
			// параметры
			if (context == null || apiKey == null)
				return false;
			// The cast is outside the try, so a context that is not an Application throws instead
			// of returning false.
			Application app = (Application)context;

			// инициализация
			try
			{
				AppEventsLogger.ActivateApp(app, apiKey);
			}
			catch
			{
				return false;
			}

			// все хорошо
			return true;
		}

		// Создать событие
		public static Boolean NewEvent(String eventName, IDictionary<String, String> paramList = null)
		{
			// параметры
			if (eventName == null)
				return false;

			// params
			Bundle parameters = new Bundle();
			if (paramList != null)
				foreach (var param in paramList)
					parameters.PutString(param.Key, param.Value); // PutString, PutInt, PutBoolean, PutDouble, PutLong

			// отправка сообщения
			try
			{
				AppEventsLogger logger = AppEventsLogger.NewLogger(AppDelegate.Sender);
				logger.LogEvent(eventName, parameters);
			}
			catch
			{
				return false;
			}

			// все хорошо
			return true;
		}

	}
}
