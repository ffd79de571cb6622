// Stand-in for Android's layout inflation: builds views from the app's layout XML embedded as "Resources/layout/<Name>.xml".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	/// <summary>
	/// Element name → Android.Widget / Android.Views / Android.Webkit class, or a full class name (custom view, AndroidX);
	/// android:id, text, hint, visibility, checked, enabled, src, tag, orientation and layout sizes are read;
	/// &lt;include layout=…&gt;, &lt;merge&gt; and &lt;fragment class=…&gt; are handled.
	/// </summary>
	internal static class LayoutXml
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		static readonly string[] Packages = { "Android.Widget.", "Android.Views.", "Android.Webkit." };
		static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		public static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
		{
			var host = AndroidHost.Current;
			var name = host.ResourceName(resource, "Layout") ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resource.ToString("x"));
			var doc = host.ResourceXml("Resources/layout/" + name + ".xml") ?? throw new Android.Content.Res.Resources.NotFoundException("layout/" + name);
			var e = doc.Root;
			if (e.Name.LocalName == "merge")
			{
				if (root == null || !attachToRoot)
					throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				AddChildren(context, e, root);
				return root;
			}
			var view = Create(context, e, root);
			if (root == null) view.LayoutParameters = null;
			if (view is ViewGroup g) AddChildren(context, e, g);
			view.FinishInflate();
			if (root != null && attachToRoot)
			{
				root.AddView(view, view.LayoutParameters);
				return root;
			}
			return view;
		}

		static void AddChildren(Context context, XElement parent, ViewGroup group)
		{
			foreach (var e in parent.Elements())
			{
				switch (e.Name.LocalName)
				{
					case "include":
						Include(context, e, group);
						continue;
					case "requestFocus":
					// Both elements are skipped in this stub. Android's inflater gives focus to
					// the parent on requestFocus, and on tag it sets a keyed tag on the parent.
					case "tag":
						continue;
					case "fragment":
						Fragment(context, e, group);
						continue;
				}
				var view = Create(context, e, group);
				if (view is ViewGroup g) AddChildren(context, e, g);
				view.FinishInflate();
				group.AddView(view, view.LayoutParameters);
			}
		}

		static void Include(Context context, XElement e, ViewGroup group)
		{
			var layout = (string)e.Attribute("layout") ?? throw new InvalidOperationException("<include> without layout");
			int id = AndroidHost.Current.ResourceId("Layout", layout.Substring(layout.IndexOf('/') + 1));
			int before = group.ChildCount;
			var view = Inflate(context, id, group, true);
			// Only android:id and android:visibility from the include element are applied. Android
			// also lets the include's layout_width and layout_height override the included root's
			// layout parameters.
			if (group.ChildCount == before + 1)
			{
				var added = group.GetChildAt(before);
				var idAttr = (string)e.Attribute(A + "id");
				if (idAttr != null) added.Id = Id(idAttr);
				var vis = (string)e.Attribute(A + "visibility");
				if (vis != null) added.Visibility = Visibility(vis);
			}
		}

		static void Fragment(Context context, XElement e, ViewGroup group)
		{
			var cls = (string)e.Attribute(A + "name") ?? (string)e.Attribute("class") ?? throw new InvalidOperationException("<fragment> without class");
			var type = FindType(cls, typeof(Fragment)) ?? throw new InvalidOperationException("Fragment class not found: " + cls);
			var fragment = (Fragment)Activator.CreateInstance(type, true);
			int id = Id((string)e.Attribute(A + "id"));
			var activity = context as Activity ?? throw new InvalidOperationException("<fragment> needs an Activity context");
			var view = activity.FragmentManager.AddFromLayout(fragment, id, (string)e.Attribute(A + "tag"), group)
				?? new FrameLayout(context);
			if (view.Id == -1) view.Id = id;
			view.LayoutParameters = LayoutParams(e, group);
			if (view.Parent == null) group.AddView(view, view.LayoutParameters);
		}

		static View Create(Context context, XElement e, ViewGroup parent)
		{
			var tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
			var type = FindType(tag, typeof(View)) ?? throw new InvalidOperationException("Error inflating class " + tag);
			var attrs = new AttributeSet(e);
			View view;
			var ctor2 = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
			if (ctor2 != null) view = (View)ctor2.Invoke(new object[] { context, attrs });
			else view = (View)Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { context }, null);
			Apply(view, e);
			view.LayoutParameters = LayoutParams(e, parent);
			return view;
		}

		static ViewGroup.LayoutParams LayoutParams(XElement e, ViewGroup parent)
		{
			int w = Size((string)e.Attribute(A + "layout_width")), h = Size((string)e.Attribute(A + "layout_height"));
			return parent != null ? parent.GenerateLayoutParams(w, h) : new ViewGroup.MarginLayoutParams(w, h);
		}

		static int Size(string v)
		{
			if (v == null || v == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
			if (v == "match_parent" || v == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
			var digits = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
			// Every unit is handled the same way here: the leading number is multiplied by 3, so
			// "16dp", "16sp" and "16px" all give 48. Android scales by unit and screen density,
			// and leaves px unchanged. A value with no leading number, such as "@dimen/x", gives
			// WrapContent here, whereas Android resolves the dimension resource.
			return float.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? (int)(f * 3) : ViewGroup.LayoutParams.WrapContent;
		}

		static void Apply(View view, XElement e)
		{
			var host = AndroidHost.Current;
			foreach (var a in e.Attributes().Where(x => x.Name.Namespace == A))
			{
				var v = a.Value;
				switch (a.Name.LocalName)
				{
					case "id": view.Id = Id(v); break;
					case "visibility": view.Visibility = Visibility(v); break;
					case "enabled": view.Enabled = v != "false"; break;
					case "clickable": view.Clickable = v == "true"; break;
					case "focusable": view.Focusable = v == "true"; break;
					case "tag": view.Tag = v; break;
					case "alpha": if (float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var al)) view.Alpha = al; break;
					case "text":
						if (view is TextView t) t.Text = host.ResolveText(v);
						break;
					case "hint":
						if (view is TextView h) h.Hint = host.ResolveText(v);
						break;
					case "textOn":
						if (view is ToggleButton on) on.TextOn = host.ResolveText(v);
						break;
					case "textOff":
						if (view is ToggleButton off) off.TextOff = host.ResolveText(v);
						break;
					case "checked":
						if (view is CompoundButton c) c.Checked = v == "true";
						break;
					case "maxLength":
						if (view is TextView m && int.TryParse(v, out var max)) m.SetFilters(new Android.Text.IInputFilter[] { new Android.Text.InputFilterLengthFilter(max) });
						break;
					case "orientation":
						if (view is LinearLayout l) l.Orientation = v == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
						break;
					case "src":
						if (view is ImageView i && v.StartsWith("@")) i.SetImageResource(Reference(v));
						break;
					case "background":
						// Only @drawable/ and @mipmap/ references and literal "#" colours are
						// applied. An @color/ reference or any other value is ignored here, while
						// Android resolves it.
						if (v.StartsWith("@drawable/") || v.StartsWith("@mipmap/")) view.SetBackgroundResource(Reference(v));
						else if (v.StartsWith("#")) view.SetBackgroundColor(Android.Graphics.Color.ParseColor(v));
						break;
				}
			}
		}

		static int Reference(string v)
		{
			var slash = v.IndexOf('/');
			var kind = v.Substring(1, slash - 1).Replace("+", "");
			return AndroidHost.Current.ResourceId(kind, v.Substring(slash + 1));
		}

		static ViewStates Visibility(string v) => v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;

		/// <summary>"@+id/x" / "@id/x" → Resource.Id.x of the app; "@android:id/x" → Android.Resource.Id.</summary>
		internal static int Id(string v)
		{
			if (string.IsNullOrEmpty(v)) return -1;
			var name = v.Substring(v.IndexOf('/') + 1);
			if (v.StartsWith("@android:id/") || v.StartsWith("@+android:id/"))
				return Android.Resource.Id.ByName(name);
			var id = AndroidHost.Current.ResourceId("Id", name);
			return id == 0 ? -1 : id;
		}

		static Type FindType(string name, Type baseType)
		{
			lock (typeCache)
			{
				if (typeCache.TryGetValue(name, out var cached)) return cached;
				Type found = null;
				var assemblies = new[] { AndroidHost.Current.AppAssembly, typeof(View).Assembly };
				if (name.Contains('.'))
				{
					var last = name.Substring(name.LastIndexOf('.') + 1);
					found = assemblies.SelectMany(a => a.GetTypes()).Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract)
						.OrderBy(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
						.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase) || t.Name == last);
				}
				else
					found = Packages.Select(p => typeof(View).Assembly.GetType(p + name)).FirstOrDefault(t => t != null && baseType.IsAssignableFrom(t));
				typeCache[name] = found;
				return found;
			}
		}

		/// <summary>The element's attributes as given to a view's (Context, IAttributeSet) constructor.</summary>
		sealed class AttributeSet : Java.Lang.Object, IAttributeSet
		{
			readonly List<XAttribute> attrs;
			public AttributeSet(XElement e) { attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
			public int AttributeCount => attrs.Count;
			public string GetAttributeName(int index) => attrs[index].Name.LocalName;
			public string GetAttributeValue(int index) => attrs[index].Value;
			public string GetAttributeValue(string namespaceUri, string name)
				=> attrs.FirstOrDefault(a => a.Name.LocalName == name && (namespaceUri == null || a.Name.NamespaceName == namespaceUri))?.Value;
		}
	}
}
