/*
 * Static entry points for account, purchase, pub/sub, PIN, caption, server-list and requirements
 * calls. Each one wraps its arguments in a request object and hands it to DataProvider along with
 * the caller's callback, returning the IRequestItem that DataProvider produces. Calls answered in
 * XML go through RequestXmlResponse, JSON ones through RequestJsonResponse, and the rest through
 * RequestWeb. Login, status check and sign-out all build a LoginRequest and differ only in their
 * constructor arguments.
 */
using System;
using IdentityMine.Xbox.ServiceAccess;
using Microsoft.Xbox.Security.XAuth;

namespace BraviNor
{
	public static class ServiceRequests
	{
		/// <summary>
		/// All three base URLs read the same VALRALIO_SERVICE_URL variable first, so setting it
		/// points all of them at one address. Only when it is unset do they fall back to their
		/// separate hosts.
		/// </summary>
		internal static readonly string BaseValralioServiceUrl = Environment.GetEnvironmentVariable("VALRALIO_SERVICE_URL") ?? "https://plex.tv/";
		internal static readonly string BaseStagingServiceUrl = Environment.GetEnvironmentVariable("VALRALIO_SERVICE_URL") ?? "https://staging.plex.tv/";
		internal static readonly string BasePubSubServiceUrl = Environment.GetEnvironmentVariable("VALRALIO_SERVICE_URL") ?? "https://pubsub.plex.tv/";

		/// <summary>
		/// Sends the credentials together with the owner token; the callback receives the reply
		/// parsed as AccountData XML.
		/// </summary>
		public static IRequestItem Login(XAuthToken appOwnerToken, string username, string password,
			Action<IRequestBase, WebXmlResult<AccountData>> callback)
		{
			return DataProvider.RequestXmlResponse(new LoginRequest(appOwnerToken, username, password), callback);
		}

		public static IRequestItem GetOrderToken(XAuthToken appOwnerToken, Action<IRequestBase, StringWebResult> callback)
		{
			return DataProvider.RequestWeb(new OrderTokenRequest(appOwnerToken), callback);
		}

		public static IRequestItem IsAppPurchased(XAuthToken appOwnerToken, Action<IRequestBase, IsAppPurchasedResult> callback)
		{
			return DataProvider.RequestWeb(new IsAppPurchasedRequest(appOwnerToken), callback);
		}

		public static IRequestItem SendReceiptToken(XAuthToken appOwnerToken, string receiptToken, Action<IRequestBase, SendReceiptTokenResult> callback)
		{
			return DataProvider.RequestWeb(new SendReceiptTokenRequest(appOwnerToken, receiptToken), callback);
		}

		public static IRequestItem CheckLoginStatus(XAuthToken appOwnerToken,
			Action<IRequestBase, WebXmlResult<AccountData>> callback)
		{
			// The status check uses a LoginRequest built from the token and false, with no
			// credentials; SignOut below passes true instead.
			return DataProvider.RequestXmlResponse(new LoginRequest(appOwnerToken, false), callback);
		}

		public static IRequestItem GetAccountInfo(string accessToken,
			Action<IRequestBase, WebXmlResult<AccountData>> callback)
		{
			return DataProvider.RequestXmlResponse(new AccountInfoRequest(accessToken), callback);
		}

		public static IRequestItem GetPubSubchannelRequest(string userId, string clientId, string accessToken, Action<IRequestBase, RelayResult> callback)
		{
			return DataProvider.RequestWeb(new PubSubchannelRequest(userId, clientId, accessToken), callback);
		}

		public static IRequestItem SignOut(XAuthToken appOwnerToken, Action<IRequestBase, EmptyWebResult> callback)
		{
			return DataProvider.RequestWeb(new LoginRequest(appOwnerToken, true), callback);
		}

		public static IRequestItem Pin(String id, XAuthToken appOwnerToken,
			Action<IRequestBase, WebJsonResult<PinData>> callback)
		{
			return DataProvider.RequestJsonResponse(new PinRequest(id, appOwnerToken), callback);
		}

		public static IRequestItem GetCaptionData(PlexClient client, string url, Action<IRequestBase, StringWebResult> callback)
		{
			return DataProvider.RequestWeb(new ClosedCaptionRequest(client, url), callback);
		}

		public static IRequestItem GetMediaServers(string authToken, Action<IRequestBase, ValralioMediaServerResult> callback)
		{
			// Server resources come from the fixed path /pms/resources.xml, requested through a
			// client built from the given auth token.
			return DataProvider.RequestWeb(new ValralioMediaServerRequest(PlexClient.FromMyPlexAccessToken(authToken), "/pms/resources.xml", true, false), callback);
		}

		public static IRequestItem GetRequirements(Action<IRequestBase, WebJsonResult<AppRequirements>> callback)
		{
			return DataProvider.RequestJsonResponse(new AppRequirementsRequest(), callback);
		}
	}
}
