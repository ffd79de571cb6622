// Stand-in for Android.Gms.Wallet (Google Pay): a billing service, so no device is ever ready to pay and the payment sheet ends with an error.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Gms.Common.Apis;

namespace Android.Gms.Wallet
{
	public static class WalletConstants
	{
		public const int EnvironmentProduction = 1;
		public const int EnvironmentTest = 3;
		public const int PaymentMethodCard = 1;
		public const int PaymentMethodTokenizedCard = 2;
		public const int CardNetworkMastercard = 4;
		public const int CardNetworkMasterCard = 4;
		public const int CardNetworkVisa = 5;
		public const int TotalPriceStatusFinal = 3;
		public const int PaymentMethodTokenizationTypePaymentGateway = 1;
		internal const int ErrorCodeUnsupportedApiVersion = 411;
	}

	public static class WalletClass
	{
		/// <summary>
		/// The activity argument is ignored in this stub; only the options are kept. In the
		/// library, the client it returns is tied to that activity.
		/// </summary>
		public static PaymentsClient GetPaymentsClient(Activity activity, WalletOptions options) => new PaymentsClient(options);

		public sealed class WalletOptions : Java.Lang.Object
		{
			WalletOptions(int environment) { Environment = environment; }

			public int Environment { get; }

			public sealed class Builder : Java.Lang.Object
			{
				int environment = WalletConstants.EnvironmentProduction;

				public Builder SetEnvironment(int environment)
				{
					this.environment = environment;
					return this;
				}

				public WalletOptions Build() => new WalletOptions(environment);
			}
		}
	}

	public class PaymentsClient : Java.Lang.Object
	{
		internal PaymentsClient(WalletClass.WalletOptions options) { Options = options; }

		public WalletClass.WalletOptions Options { get; }

		/// <summary>Google Pay is not available on this device: answers false.</summary>
		public System.Threading.Tasks.Task<Java.Lang.Object> IsReadyToPayAsync(IsReadyToPayRequest request)
			=> System.Threading.Tasks.Task.FromResult<Java.Lang.Object>(false);

		/// <summary>The payment sheet cannot be shown: the task fails, so no token is ever produced.</summary>
		public Android.Gms.Tasks.Task LoadPaymentData(PaymentDataRequest request)
			=> Android.Gms.Tasks.Task.FromException(new Java.Lang.Exception("Google Pay is not available on this device"));
	}

	public static class AutoResolveHelper
	{
		public const int ResultError = 1;
		const string StatusExtra = "com.google.android.gms.common.api.AutoResolveHelper.status";

		/// <summary>Reports the task's outcome to the activity's OnActivityResult: here always RESULT_ERROR with its status.</summary>
		public static void ResolveTask(Android.Gms.Tasks.Task task, Activity activity, int requestCode)
		{
			var data = new Intent();
			data.PutExtra(StatusExtra, task.Exception?.Message ?? "Google Pay is not available on this device");
			Android.StandIn.AndroidHost.Current.Ui.Post(() => activity.DispatchActivityResult(requestCode, (Result)ResultError, data));
		}

		public static Statuses GetStatusFromIntent(Intent data)
		{
			var message = data?.GetStringExtra(StatusExtra);
			// Every status built here has the same error code, whatever made the task fail, and
			// the stub answers null only when the intent carries no such message. The library
			// gives back the status the task actually failed with.
			return message == null ? null : new Statuses(WalletConstants.ErrorCodeUnsupportedApiVersion, message);
		}
	}

	public sealed class IsReadyToPayRequest : Java.Lang.Object
	{
		readonly List<int> allowedPaymentMethods = new List<int>();

		IsReadyToPayRequest() { }

		public IList<int> AllowedPaymentMethods => allowedPaymentMethods;

		public static Builder NewBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly IsReadyToPayRequest request = new IsReadyToPayRequest();

			public Builder AddAllowedPaymentMethod(int method)
			{
				request.allowedPaymentMethods.Add(method);
				return this;
			}

			public IsReadyToPayRequest Build() => request;
		}
	}

	public sealed class PaymentDataRequest : Java.Lang.Object
	{
		readonly List<int> allowedPaymentMethods = new List<int>();

		PaymentDataRequest() { }

		public IList<int> AllowedPaymentMethods => allowedPaymentMethods;
		public TransactionInfo TransactionInfo { get; private set; }
		public CardRequirements CardRequirements { get; private set; }
		public PaymentMethodTokenizationParameters PaymentMethodTokenizationParameters { get; private set; }

		public static Builder NewBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly PaymentDataRequest request = new PaymentDataRequest();

			public Builder SetTransactionInfo(TransactionInfo info)
			{
				request.TransactionInfo = info;
				return this;
			}

			public Builder AddAllowedPaymentMethod(int method)
			{
				request.allowedPaymentMethods.Add(method);
				return this;
			}

			public Builder SetCardRequirements(CardRequirements requirements)
			{
				request.CardRequirements = requirements;
				return this;
			}

			public Builder SetPaymentMethodTokenizationParameters(PaymentMethodTokenizationParameters parameters)
			{
				request.PaymentMethodTokenizationParameters = parameters;
				return this;
			}

			public PaymentDataRequest Build() => request;
		}
	}

	public sealed class TransactionInfo : Java.Lang.Object
	{
		TransactionInfo() { }

		public int TotalPriceStatus { get; private set; }
		public string TotalPrice { get; private set; }
		public string CurrencyCode { get; private set; }

		public static Builder NewBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly TransactionInfo info = new TransactionInfo();

			public Builder SetTotalPriceStatus(int status)
			{
				info.TotalPriceStatus = status;
				return this;
			}

			public Builder SetTotalPrice(string price)
			{
				info.TotalPrice = price;
				return this;
			}

			public Builder SetCurrencyCode(string code)
			{
				info.CurrencyCode = code;
				return this;
			}

			public TransactionInfo Build() => info;
		}
	}

	public sealed class CardRequirements : Java.Lang.Object
	{
		readonly List<int> allowedCardNetworks = new List<int>();

		CardRequirements() { }

		public IList<int> AllowedCardNetworks => allowedCardNetworks;

		public static Builder NewBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly CardRequirements requirements = new CardRequirements();

			public Builder AddAllowedCardNetworks(ICollection<Java.Lang.Integer> networks)
			{
				foreach (var n in networks)
					requirements.allowedCardNetworks.Add(n);
				return this;
			}

			public CardRequirements Build() => requirements;
		}
	}

	public sealed class PaymentMethodTokenizationParameters : Java.Lang.Object
	{
		readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

		PaymentMethodTokenizationParameters() { }

		public int PaymentMethodTokenizationType { get; private set; }
		public IDictionary<string, string> Parameters => parameters;

		public static Builder NewBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			readonly PaymentMethodTokenizationParameters value = new PaymentMethodTokenizationParameters();

			public Builder SetPaymentMethodTokenizationType(int type)
			{
				value.PaymentMethodTokenizationType = type;
				return this;
			}

			public Builder AddParameter(string name, string parameter)
			{
				value.parameters[name] = parameter;
				return this;
			}

			public PaymentMethodTokenizationParameters Build() => value;
		}
	}

	/// <summary>What the payment sheet returns; never produced here, so GetFromIntent answers null.</summary>
	public sealed class PaymentData : Java.Lang.Object
	{
		PaymentData() { }

		public PaymentMethodToken PaymentMethodToken { get; private set; }

		public static PaymentData GetFromIntent(Intent data) => null;
	}

	public sealed class PaymentMethodToken : Java.Lang.Object
	{
		PaymentMethodToken() { }

		public string Token { get; private set; }
	}
}
