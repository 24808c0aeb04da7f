/*
 * Immutable records describe an account, its subscription and referral data, and a device list,
 * each property bound to a camelCase JSON name through JsonPropertyName for System.Text.Json.
 * AccountInfo nests SubscriptionInfo, which nests Allowance, and DevicesResponse carries an array
 * of DeviceView.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalraRen.Desktop.Core
{
public sealed record Allowance(
        [property: JsonPropertyName("devices")]   int Devices,
        [property: JsonPropertyName("trafficGb")] int TrafficGb);

    /// <summary>
    /// The three trailing parameters default to zero, so code that builds this record can omit
    /// them, and Status is a plain string with no fixed set of values here.
    /// </summary>
    public sealed record SubscriptionInfo(
        [property: JsonPropertyName("status")]     string   Status,
        [property: JsonPropertyName("expiresAt")]  DateTimeOffset ExpiresAt,
        [property: JsonPropertyName("allowance")]  Allowance Allowance,
        [property: JsonPropertyName("periodMonths")]   int PeriodMonths = 0,
        [property: JsonPropertyName("extraDevices")]   int ExtraDevices = 0,
        [property: JsonPropertyName("extraTrafficGb")] int ExtraTrafficGb = 0);

    public sealed record ReferralInfo(
        [property: JsonPropertyName("link")]       string Link,
        [property: JsonPropertyName("percent")]    int Percent,
        [property: JsonPropertyName("balanceRub")] int BalanceRub,
        [property: JsonPropertyName("invited")]    int Invited);

    /// <summary>
    /// CreatedAt defaults to DateTimeOffset.MinValue and Referral to null, so Referral needs a null
    /// check before use.
    /// </summary>
    public sealed record AccountInfo(
        [property: JsonPropertyName("email")]           string         Email,
        [property: JsonPropertyName("subscription")]    SubscriptionInfo Subscription,
        [property: JsonPropertyName("subscriptionUrl")] string         SubscriptionUrl,
        [property: JsonPropertyName("createdAt")]       DateTimeOffset CreatedAt = default,
        [property: JsonPropertyName("referral")]        ReferralInfo   Referral = null);

    public sealed record DeviceView(
        [property: JsonPropertyName("hwid")]      string Hwid,
        [property: JsonPropertyName("name")]      string Name,
        [property: JsonPropertyName("platform")]  string Platform,
        [property: JsonPropertyName("osVersion")] string OsVersion,
        [property: JsonPropertyName("app")]       string App,
        [property: JsonPropertyName("addedAt")]   DateTimeOffset AddedAt);

    /// <summary>
    /// Limit and RemovalsLeft are separate counts.
    /// </summary>
    public sealed record DevicesResponse(
        [property: JsonPropertyName("devices")]      DeviceView[] Devices,
        [property: JsonPropertyName("limit")]        int Limit,
        [property: JsonPropertyName("removalsLeft")] int RemovalsLeft);
}
