// STAND-IN, not the maker's licence backend: it knows no order, licence or coupon, so it refuses
// every call LicenseClient (CyvevioCore/src/Licensing/LicenseClient.cs) and the premium bundle
// download make, with the statuses the client reads as refusals. It never hands out a licence
// token, so nothing that talks to it can pass the licence check.
using System.Text.Json.Nodes;

namespace CyvevioServers;

/// <summary>The licence backend's calls, each answered with a refusal.</summary>
public static class Backend
{
    public static void Map(IEndpointRouteBuilder backend)
    {
        // No device has a licence here. Not 401: the client reads that as a device-key mismatch.
        backend.MapPost("/license", () => Refuse(404, "no_license", "This device has no licence."));
        // No order exists here, so activation reports OrderNotFound and a refund finds nothing.
        backend.MapPost("/activate", (JsonObject body) =>
            Refuse(404, "order_not_found", $"Order {Str(body, "order_id")} was not found."));
        backend.MapPost("/cancel", (JsonObject body) =>
            Refuse(404, "order_not_found", $"Order {Str(body, "order_id")} was not found."));
        backend.MapPost("/deactivate", () => Refuse(404, "not_activated", "This device is not activated."));
        backend.MapPost("/ping", () => Refuse(403, "not_accepted", "Pings are not accepted."));
        backend.MapPost("/logs", () => Refuse(403, "not_accepted", "Logs are not accepted."));
        // No payment rail: a coupon in the request is refused as a coupon (the client shows the
        // message), otherwise the checkout itself.
        foreach (var rail in new[] { "/checkout/infinitepay", "/checkout/stripe" })
            backend.MapPost(rail, (JsonObject body) => Str(body, "coupon") is { Length: > 0 } coupon
                ? CouponRefusal(coupon)
                : Refuse(403, "checkout_unavailable", "Purchases are not available."));
        // No checkout was ever opened here, so no order is paid; "inactive" ends the client's wait.
        backend.MapPost("/checkout/status", () => Results.Json(new JsonObject { ["status"] = "inactive" }));
        backend.MapPost("/coupon", (JsonObject body) => CouponRefusal(Str(body, "code") ?? ""));
        // 402: the client reports the item as locked.
        backend.MapPost("/catalog/bundle", () => Refuse(402, "premium_required", "This wallpaper needs Premium."));
    }

    private static IResult CouponRefusal(string code) =>
        Refuse(404, "invalid_coupon", $"The coupon {code} is not valid.");

    private static IResult Refuse(int status, string error, string message) =>
        Results.Json(new JsonObject { ["error"] = error, ["message"] = message }, statusCode: status);

    private static string? Str(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
