// Stand-in for the ATF partner API, which can't be had here. It answers GET /orders/{number} alone,
// and checks the single-order signature with its own HMAC code, not the library's, so that a signer
// fault shows.
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration;

app.MapGet("/orders/{number}", (string number, HttpRequest request, HttpResponse response) =>
{
    // A fresh id on every reply, as the partner's firewall gives one per response.
    response.Headers["x-sucuri-id"] = Guid.NewGuid().ToString("N");

    var partnerId = settings["PartnerId"];
    var baseString = $"{partnerId}.{number}.{request.Headers["X-ATF-Timestamp"]}";
    var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(settings["ApiSecret"]!), Encoding.UTF8.GetBytes(baseString));
    if (request.Headers["X-ATF-Partner-ID"] != partnerId || request.Headers["X-ATF-Signature"] != Convert.ToHexStringLower(mac))
    {
        return Results.Json(new { status = "failed", message = "wrong partner id or signature" }, statusCode: 401);
    }

    var state = settings[$"Orders:{number}"];
    return state is null
        ? Results.Json(new { status = "failed", message = $"order {number} not found" })
        : Results.Json(new { status = "ok", number, state });
});

app.Run();
