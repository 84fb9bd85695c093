// Sostituto per net48 (il programma sotto Mono): HttpRequestException.HttpRequestError esiste da .NET 8.
// Qui lo si ricava dall'eccezione interna che il client HTTP di net48 allega. Compilato solo nella build net48.
using System.Net;
using System.Net.Sockets;

namespace DorlaTec.Core;

/// <summary>La causa di un errore HTTP, con i nomi di .NET 8 che ControlloAggiornamenti scrive nell'esito.</summary>
public enum HttpRequestError
{
    Unknown,
    NameResolutionError,
    ConnectionError,
    SecureConnectionError,
}

internal static class EstensioniHttpRequestException
{
    extension(HttpRequestException e)
    {
        public HttpRequestError HttpRequestError => e.InnerException switch
        {
            WebException { Status: WebExceptionStatus.NameResolutionFailure }
                or SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }
                => HttpRequestError.NameResolutionError,
            WebException { Status: WebExceptionStatus.ConnectFailure } or SocketException => HttpRequestError.ConnectionError,
            WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure }
                or System.Security.Authentication.AuthenticationException => HttpRequestError.SecureConnectionError,
            _ => HttpRequestError.Unknown,
        };
    }
}
