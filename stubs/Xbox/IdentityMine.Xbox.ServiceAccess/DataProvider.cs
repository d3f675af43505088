// Stand-in for the console framework's DataProvider (IdentityMine.Xbox.ServiceAccess): submits requests.
using System;

namespace IdentityMine.Xbox.ServiceAccess
{
    /// <summary>
    /// Submits a request and returns at once; the callback gets the submitted request and its
    /// result exactly once, later, on the UI dispatcher.
    /// </summary>
    public static class DataProvider
    {
        public static IRequestItem RequestWeb<TResult>(WebRequestBase request, Action<IRequestBase, TResult> callback)
            where TResult : WebResultBase, new()
        {
            request.Start(() => new TResult(), result =>
            {
                if (callback != null)
                {
                    callback(request, (TResult)result);
                }
            });
            return request;
        }

        public static IRequestItem RequestXmlResponse<T>(WebRequestBase request, Action<IRequestBase, WebXmlResult<T>> callback)
        {
            return RequestWeb(request, callback);
        }

        public static IRequestItem RequestJsonResponse<T>(WebRequestBase request, Action<IRequestBase, WebJsonResult<T>> callback)
        {
            return RequestWeb(request, callback);
        }
    }
}
