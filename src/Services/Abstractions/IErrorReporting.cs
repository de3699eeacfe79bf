/*
 * Handles failed HTTP requests, provides a Register step, and reports errors to the admin.
 */
using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

public interface IErrorReporting
{
    Task HandleHttpExceptionAsync(HttpContext context);

    void Register();

    Task ReportErrorToAdminAsync(string errorMessage, Exception exception, bool encodeMessage = true);
}
