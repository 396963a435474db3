/*
 * Declares how an AI provider is obtained, either by name or for a mail account.
 */
using SmartMail.Application.Interfaces;
using SmartMail.Domain.Entities;

namespace SmartMail.AI;

public interface IAiProviderFactory
{
    IAiProvider GetProvider(string providerName);
    IAiProvider GetProviderForAccount(MailAccount account);
}
