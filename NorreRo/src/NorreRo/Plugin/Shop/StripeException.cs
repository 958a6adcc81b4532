/*
 * An exception type that carries a numeric status and a string code alongside its message, both
 * set at construction.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

internal sealed class StripeException : Exception
{
    public StripeException(string message, int status, string code) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}
