// Stand-in for the store's web-service client (Lanrora.DeliveryServicesClient.DeliveryServices): a
// real HTTP request with the framework's HttpClient; the response's status, content type, content
// and headers; an invalid answer reads as WinHTTP's 12152 and a timeout as cancelled. Sign-in (tokens,
// the authentication manager) is a plain stand-in: it cannot prompt, so a 401 reads as cancelled,
// and a failure answered from another host than the one asked reads as a changed auth domain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Lanrora.DeliveryServicesClient.DeliveryServices.Requests;
using Lanrora.DeliveryServicesClient.DeliveryServices.Responses;
using Lanrora.Model.Authentication;

namespace Lanrora.DeliveryServicesClient.DeliveryServices.Requests
{
    public enum HttpMethod
    {
        GET,
        POST
    }

    public class DSWebRequest
    {
        public DSWebRequest(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
        public HttpMethod Method { get; set; } = HttpMethod.GET;
        public string Content { get; set; }
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
        public Uri ReferenceUri { get; set; }
    }
}

namespace Lanrora.DeliveryServicesClient.DeliveryServices.Responses
{
    public class DSWebResponse
    {
        public HttpStatusCode Status { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
        public bool WasCancelled { get; set; }
        public bool AuthDomainChangedError { get; set; }
        public Exception Exception { get; set; }
        public List<string> Headers { get; set; } = new List<string>();
        internal string Host { get; set; }

        public IEnumerable<string> GetAllHeaders() => Headers;
    }
}

namespace Lanrora.Model.Authentication
{
    public interface IAuthManagerConnection
    {
    }

    public static class AuthManager
    {
        private class Connection : IAuthManagerConnection
        {
        }

        public static IAuthManagerConnection CreateConnection() => new Connection();
    }
}

namespace Lanrora.DeliveryServicesClient.DeliveryServices
{
    public interface IAuthenticatingDeliveryWebService
    {
        DSWebResponse SendAndReceiveWithToken(DSWebRequest request, bool allowPrompt, ref string transportToken);
    }

    public class BasicDeliveryWebService
    {
        private static readonly HttpClient _client = new HttpClient();

        public DSWebResponse SendAndReceive(DSWebRequest request)
        {
            var message = new HttpRequestMessage(request.Method == Requests.HttpMethod.POST ? System.Net.Http.HttpMethod.Post : System.Net.Http.HttpMethod.Get, request.Uri);
            if (request.Content != null)
            {
                message.Content = new StringContent(request.Content, Encoding.UTF8, "text/plain");
            }
            foreach (string name in request.Headers.AllKeys)
            {
                message.Headers.TryAddWithoutValidation(name, request.Headers[name]);
            }
            if (request.ReferenceUri != null)
            {
                message.Headers.Referrer = request.ReferenceUri;
            }
            try
            {
                using HttpResponseMessage response = _client.Send(message);
                return new DSWebResponse
                {
                    Status = response.StatusCode,
                    ContentType = response.Content.Headers.ContentType?.ToString() ?? string.Empty,
                    Content = response.Content.ReadAsByteArrayAsync().Result,
                    Host = response.RequestMessage?.RequestUri?.Host,
                    Headers = response.Headers.Concat(response.Content.Headers)
                        .SelectMany(h => h.Value.Select(v => h.Key + ": " + v)).ToList()
                };
            }
            catch (HttpRequestException ex)
            {
                var status = ex.HttpRequestError == HttpRequestError.InvalidResponse ? (HttpStatusCode)12152 : ex.StatusCode ?? 0;
                return new DSWebResponse { Status = status, Exception = ex, ContentType = string.Empty };
            }
            catch (TaskCanceledException ex)
            {
                return new DSWebResponse { WasCancelled = true, Exception = ex, ContentType = string.Empty };
            }
        }

        /// <summary>
        /// The plain sign-in of the authenticating services.
        /// </summary>
        internal DSWebResponse SendSignedIn(DSWebRequest request)
        {
            DSWebResponse response = SendAndReceive(request);
            if (response.Status != HttpStatusCode.OK)
            {
                response.WasCancelled |= response.Status == HttpStatusCode.Unauthorized;
                response.AuthDomainChangedError = response.Host != null && response.Host != request.Uri.Host;
            }
            return response;
        }
    }

    public class BasicAuthManDeliveryWebService : BasicDeliveryWebService
    {
    }

    public class BasicAMLDeliveryWebService : BasicDeliveryWebService
    {
    }

    /// <summary>
    /// The authenticating services differ only in their sign-in, which is plain here.
    /// </summary>
    public abstract class AuthenticatingDeliveryWebService : IAuthenticatingDeliveryWebService
    {
        private readonly BasicDeliveryWebService _service;

        protected AuthenticatingDeliveryWebService(BasicDeliveryWebService service)
        {
            _service = service;
        }

        public DSWebResponse SendAndReceiveWithToken(DSWebRequest request, bool allowPrompt, ref string transportToken)
        {
            return _service.SendSignedIn(request);
        }
    }

    public class AuthenticatingAuthManDeliveryWebService : AuthenticatingDeliveryWebService
    {
        public AuthenticatingAuthManDeliveryWebService(IAuthManagerConnection connection, BasicDeliveryWebService service)
            : base(service)
        {
        }
    }

    public class AuthenticatingAMLDeliveryWebService : AuthenticatingDeliveryWebService
    {
        public AuthenticatingAMLDeliveryWebService(BasicAMLDeliveryWebService service)
            : base(service)
        {
        }
    }
}
