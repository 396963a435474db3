/*
 * Registers MailKitImapService and MailKitSmtpService as the IImapService and ISmtpService
 * implementations, so consumers depend only on the interfaces.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartMail.Application.Interfaces;
using SmartMail.Mail;

namespace SmartMail.Mail;

public static class DependencyInjection
{
    public static IServiceCollection AddMailServices(this IServiceCollection services)
    {
        // Transient lifetime creates a new instance on every resolve, so no instance is shared
        // between consumers.
        services.AddTransient<IImapService, MailKitImapService>();
        services.AddTransient<ISmtpService, MailKitSmtpService>();

        // Returning the collection lets callers chain further registrations.
        return services;
    }
}
