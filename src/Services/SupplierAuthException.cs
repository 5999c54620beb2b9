/*
 * Exception for supplier authentication failures that can carry an HTTP status; only a 401
 * Unauthorized status marks the session as invalid.
 */
using System.Net;

namespace CloudLabelPrinter.App.Services;

public sealed class SupplierAuthException : Exception
{
    public SupplierAuthException(string message, HttpStatusCode? statusCode = null) : base(message) => StatusCode = statusCode;
    public HttpStatusCode? StatusCode { get; }
    public bool IsSessionInvalid => StatusCode == HttpStatusCode.Unauthorized;
}
