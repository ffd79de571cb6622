using System;
using Android.Content;
using Android.OS;
using Android.App;

namespace DeliveryMobile
{
	/// <summary>
	/// Карты
	/// </summary>
	public static class Maps
	{
		/// <summary>
		/// Инициализатор 
		/// </summary>
		public static void Init(String apiKey)
		{
		}
	}
}
