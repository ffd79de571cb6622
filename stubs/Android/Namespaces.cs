// Stand-in for Mono.Android namespaces (and of Xamarin packages) that the app only imports: one internal type keeps each `using` valid.
namespace Android { internal static class NamespacePlaceholder { } }
namespace Android.Telephony { internal static class NamespacePlaceholder { } }
namespace Org.Json { internal static class NamespacePlaceholder { } }
namespace Xamarin.Essentials { internal static class NamespacePlaceholder { } }
namespace ModernHttpClient { internal static class NamespacePlaceholder { } }
namespace AndroidX.Core.App { internal static class AndroidStandInMarker { } }
