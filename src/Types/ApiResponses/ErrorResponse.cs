/*
 * Extends ProblemDetails with an ErrorCode that JSON writes as its number, not its name.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.Extensions;

namespace ALDENO.Types.ApiResponses;

public class ErrorResponse : ProblemDetails
{
    [JsonConverter(typeof(JsonNumberEnumConverter<ErrorCode>))]
    public ErrorCode ErrorCode { get; set; }
}
