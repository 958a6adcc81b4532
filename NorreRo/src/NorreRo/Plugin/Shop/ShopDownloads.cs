/*
 * Serves a purchased file. ServeAsync loads the order by number, checks access through
 * ShopAccess.May and requires a paid status. It then finds the download row by RowHash of order
 * and file id and checks revocation and expiry. Finally it opens the stored file, spends one
 * download for non-admins, logs an event and streams the file.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>Downloads behind the order link: only someone allowed to see a paid order can pull its file.
/// Rows are found by a hash of order and file, so each can be revoked on its own. The file
/// streams through the plugin and stays in place for the next download.</summary>
internal static class ShopDownloads {
    /// <summary>
    /// Hashes the text "dl:{orderId}:{fileId}", for example "dl:42:7", into 64 lowercase hex
    /// characters, which is the key used to find the download row.
    /// </summary>
    public static string RowHash(long orderId, long fileId) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"dl:{orderId}:{fileId}"))).ToLowerInvariant();

    /// <summary>
    /// Extensions not listed fall back to a generic binary type.
    /// </summary>
    private static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch {
        ".pdf" => "application/pdf",
        ".zip" => "application/zip",
        ".epub" => "application/epub+zip",
        ".mp3" => "audio/mpeg",
        ".mp4" => "video/mp4",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".txt" => "text/plain; charset=utf-8",
        ".csv" => "text/csv; charset=utf-8",
        _ => "application/octet-stream"
    };

    public static async Task<PluginResult> ServeAsync(IPluginContext ctx, CancellationToken ct) {
        var store = new ShopStore(ctx.Data);
        var order = await store.OrderByNumberAsync(ctx.Request.R("number"), ct);
        // A missing order, a non-numeric fileId and denied access all give the same NotFound.
        if (order is null || !long.TryParse(ctx.Request.R("fileId"), out var fileId) || !ShopAccess.May(ctx, order, ctx.Request.Q("t"))) return PluginResult.NotFound();
        // Unpaid orders answer 403, and cancelled or refunded orders get a different message than
        // orders still awaiting payment.
        if (!OrderStatus.IsPaid(order.Status))
            return PluginResult.Text(ctx.T(order.Status is "cancelled" or "refunded" ? "shop.dl.gone" : "shop.dl.notPaid"), "text/plain; charset=utf-8", 403);

        var row = await store.DownloadByHashAsync(RowHash(order.Id, fileId), ct);
        if (row is null || row.Revoked) return PluginResult.NotFound();
        // A row past its expiry gets 410, while one expiring at exactly this moment is still
        // served.
        if (row.ExpiresUtc < DateTime.UtcNow) return PluginResult.Text(ctx.T("shop.dl.expired"), "text/plain; charset=utf-8", 410);

        var file = await store.FileAsync(fileId, ct);
        if (file is null) return PluginResult.NotFound();
        var stream = await ctx.Files.OpenAsync(file.StorageName, ct);
        if (stream is null) { ctx.Log($"Download {order.Number}: Datei {file.StorageName} fehlt"); return PluginResult.NotFound(); }

        // Counted only once the file is open, so a missing file spends no download. Admin downloads are not counted.
        if (!ctx.User.IsAdmin && !await store.TryCountDownloadAsync(row, ct)) { await stream.DisposeAsync(); return PluginResult.Text(ctx.T("shop.dl.limit"), "text/plain; charset=utf-8", 410); }
        await store.AddEventAsync(order.Id, "download", "Download: " + file.FileName, ctx.User.IsAdmin ? "admin" : "customer", null, ct);
        // nosniff keeps browsers to the declared content type, and no-store keeps the file out of
        // caches.
        return PluginResult.FromStream(stream, ContentType(file.FileName), file.FileName)
            .WithHeader("X-Content-Type-Options", "nosniff")
            .WithHeader("Cache-Control", "private, no-store");
    }
}
