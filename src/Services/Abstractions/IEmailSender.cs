/*
 * Sends an already built MimeKit message, without taking a cancellation token.
 */
using MimeKit;

namespace ALDENO.Services.Abstractions;

public interface IEmailSender {
    Task SendAsync(MimeMessage message);
}
