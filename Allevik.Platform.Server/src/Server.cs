/*
 * Serves the signed-in user's stored profile picture over HTTP. The endpoint calls
 * UserAccountService, which loads the menu state to find the active user and then has
 * UserAccountStore read that user's image column from the system database. The returned bytes are
 * checked for a known image signature to pick the content type. Missing or unrecognised data gives
 * 204, and access, company-selection and SQL errors become 403, 409 and 503.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using ExcelDataReader;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Xml.Serialization;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.IO;
using ExcelDataReader.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;

namespace Allevik.Platform.Server;

internal sealed record TreeWorkOrderSelection(int Id, string Version);

internal sealed record TreeWorkOrderCommand(string Scope, string Action, TreeWorkOrderSelection[] Selected, bool Confirmed = false);

internal sealed record TreeWorkOrderEdit(string Scope, int Id, string Version, Dictionary<string, JsonElement> Values);

internal sealed class UserAccountStore(ErpDatabaseSettings settings)
{
    internal async Task<byte[]> Photo(int userId, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // The timeout comes from settings, and the user id is passed as a parameter rather than
        // built into the SQL text.
        await using var command = new SqlCommand("SELECT Resim FROM dbo.Kullanicilar WHERE ID=@user", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@user", userId);
        // The `as byte[]` cast turns both "no matching row" (null) and a database NULL (DBNull)
        // into null, which the endpoint then answers with 204.
        return await command.ExecuteScalarAsync(ct) as byte[];
    }
}

internal sealed record UpdateCompanyCalendarChoice(
    int Id,
    string Code,
    string Name,
    int? Year,
    Dictionary<string, object>[] Calendars,
    bool Available,
    string Warning,
    bool ConnectionAvailable = true);

internal sealed record UserKpiField(
    string Tag,
    string Label,
    string? Flag,
    string? Order,
    int DefaultOrder,
    bool Extra = false);

internal sealed class UserAccountService(FormMenu menu, UserAccountStore store)
{
    internal async Task<byte[]> Photo(CancellationToken ct)
    {
        // This must finish before AktifKullanici is read, so the store only gets the user id after
        // the menu has loaded.
        await menu.YukleAsync(ct);
        return await store.Photo(menu.AktifKullanici.Id, ct);
    }
}

internal static class UserAccountEndpoints
{
    /// <summary>
    /// Tests the leading bytes against PNG, JPEG, BMP, GIF and WebP signatures in that order and
    /// returns null otherwise, including for an empty array. The length check keeps AsSpan(8, 4)
    /// from throwing on inputs shorter than 12 bytes, because the WebP tag sits at offset 8.
    /// </summary>
    internal static string ImageType(byte[] bytes) =>
        bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png" :
        bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg" :
        bytes.AsSpan().StartsWith("BM"u8) ? "image/bmp" :
        bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8) ? "image/gif" :
        bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) ? "image/webp" : null;

    internal static void Map(WebApplication app) => app.MapGet("/api/account/photo", async (UserAccountService service, HttpContext context, CancellationToken ct) =>
    {
        // "no-store" keeps this per-user image out of shared and browser caches, and "nosniff"
        // makes the browser rely on the declared content type.
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        try
        {
            var bytes = await service.Photo(ct);
            var type = bytes is null ? null : ImageType(bytes);
            // A null result and an unrecognised format are treated the same way: no body is sent
            // rather than data with an unknown type.
            return bytes is not null && type is not null ? Results.File(bytes, type) : Results.NoContent();
        }
        catch (ErpAccessDeniedException) { return Results.StatusCode(StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.StatusCode(StatusCodes.Status409Conflict); }
        catch (SqlException) { return Results.Problem(title: "Kullanıcı resmi okunamadı.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    });
}
