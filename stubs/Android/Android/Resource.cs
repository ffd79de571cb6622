// Stand-in for the framework resources of Mono.Android (Android.Resource ids, Android.Manifest permissions).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android
{
	public sealed partial class Resource
	{
		public sealed class Id
		{
			public const int Background = 16908288;
			public const int Checkbox = 16908289;
			public const int Content = 16908290;
			public const int Edit = 16908291;
			public const int Empty = 16908292;
			public const int Hint = 16908293;
			public const int Icon = 16908294;
			public const int Input = 16908297;
			public const int List = 16908298;
			public const int Message = 16908299;
			public const int Primary = 16908300;
			public const int Progress = 16908301;
			public const int Secondary = 16908303;
			public const int Summary = 16908304;
			public const int TabContent = 16908305;
			public const int TabHost = 16908306;
			public const int Tabs = 16908307;
			public const int Text1 = 16908308;
			public const int Text2 = 16908309;
			public const int Title = 16908310;
			public const int Button1 = 16908313;
			public const int Button2 = 16908314;
			public const int Button3 = 16908315;
			public const int Home = 16908332;

			static Dictionary<string, int> byName;

			/// <summary>
			/// Built once, on first use, from the public constant fields of Id. Each key is the
			/// lowercased field name, so TabHost is stored as "tabhost"; the lookups below
			/// lowercase their argument to match.
			/// </summary>
			static Dictionary<string, int> Names => byName ??= typeof(Id).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => f.IsLiteral).ToDictionary(f => f.Name.ToLowerInvariant(), f => (int)f.GetValue(null));

			/// <summary>The id of "@android:id/name" (name as in XML: tabhost, tabcontent, tabs …); 0 when unknown.</summary>
			internal static int ByName(string name) => Names.TryGetValue(name.ToLowerInvariant(), out var v) ? v : 0;

			/// <summary>The XML name of a framework id, or null.</summary>
			internal static string NameOf(int id) => Names.FirstOrDefault(p => p.Value == id).Key;
		}

		public sealed class Color
		{
			public const int Transparent = 17170445;
			public const int White = 17170443;
			public const int Black = 17170444;
		}

		public sealed class Attribute
		{
			public const int StateSelected = 16842913;
			public const int StatePressed = 16842919;
			public const int StateChecked = 16842912;
			public const int StateEnabled = 16842910;
			public const int StateFocused = 16842908;
		}

		public sealed class Style
		{
			public const int ThemeTranslucentNoTitleBar = 16973840;
			public const int ThemeNoTitleBar = 16973830;
		}

		public sealed class Layout
		{
			public const int SimpleListItem1 = 17367043;
		}

		public sealed class Drawable
		{
			public const int IcDialogAlert = 17301543;
		}
	}

	public sealed partial class Manifest
	{
		public sealed class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string CallPhone = "android.permission.CALL_PHONE";
			public const string Internet = "android.permission.INTERNET";
			public const string ReadContacts = "android.permission.READ_CONTACTS";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
		}
	}
}
