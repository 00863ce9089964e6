namespace Norrimex.Updater
{
    using System.Net;

    /// <summary>
    /// A release host answered, but not with the bytes asked for. It stays a
    /// WebException carrying the response, so callers that look for a 404 on
    /// the response keep working, while StatusCode gives the number directly.
    /// </summary>
    public sealed class UpdateHttpException : WebException
    {
        public UpdateHttpException(string url, int statusCode, WebResponse response = null)
            : base("The server answered " + statusCode + " for " + url + ".", null,
                WebExceptionStatus.ProtocolError, response)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }
}
