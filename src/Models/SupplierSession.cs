/*
 * Records for supplier login: the user profile parsed from server JSON, the full session pairing
 * token, expiry and user, and a stored form keeping only the token and expiry.
 */
using System.Text.Json.Serialization;

namespace CloudLabelPrinter.App.Models;

public sealed record SupplierUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("supplier_id")] long SupplierId,
    [property: JsonPropertyName("supplier_no")] string SupplierNo,
    [property: JsonPropertyName("supplier_name")] string SupplierName,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("real_name")] string RealName,
    [property: JsonPropertyName("role_code")] string RoleCode,
    [property: JsonPropertyName("status")] string Status)
{
    /// <summary>
    /// Falls back to the username when the real name is null, empty or whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(RealName) ? Username : RealName;
}

public sealed record SupplierLoginSession(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    SupplierUser User);

public sealed record StoredSupplierSession(
    string AccessToken,
    DateTimeOffset ExpiresAt);
