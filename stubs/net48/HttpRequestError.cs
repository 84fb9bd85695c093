// Sostituto per net48 (il programma sotto Mono): HttpRequestException.HttpRequestError esiste da .NET 8.
// Qui lo si ricava dall'eccezione interna che il client HTTP di net48 allega. Compilato solo nella build net48.
using System.Net;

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
        public HttpRequestError HttpRequestError => (e.InnerException as WebException)?.Status switch
        {
            WebExceptionStatus.NameResolutionFailure => HttpRequestError.NameResolutionError,
            WebExceptionStatus.ConnectFailure => HttpRequestError.ConnectionError,
            WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure
                => HttpRequestError.SecureConnectionError,
            _ => HttpRequestError.Unknown,
        };
    }
}
