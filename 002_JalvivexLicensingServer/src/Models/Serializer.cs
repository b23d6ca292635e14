using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Models;

/// <summary>Reads request bodies and wraps results in the Response envelope.</summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions RequestOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Malformed or empty JSON throws JsonException.</summary>
    public static async Task<T> ParseRequest<T>(HttpContext httpContext) =>
        await JsonSerializer.DeserializeAsync<T>(httpContext.Request.Body, RequestOptions, httpContext.RequestAborted)
        ?? throw new JsonException("Request body is empty.");

    public static Response<T> EncapsulateResponse<T>(T data, BackendError? error = null) => new()
    {
        Success = error is null,
        ResponseData = data,
        ErrorData = error,
    };
}
