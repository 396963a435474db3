using System.Threading.Channels;
using SmartMail.Application.Interfaces;

namespace SmartMail.Application.Services;

// Wachtrij met synchronisatieverzoeken per account.
public sealed class MailSyncTrigger
{
    /// <summary>
    /// SingleReader is set because only one consumer reads the queue.
    /// </summary>
    private readonly Channel<int> _channel = Channel.CreateUnbounded<int>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// The channel is unbounded, so TryWrite always succeeds while the writer is open; repeated
    /// requests for one account are all queued.
    /// </summary>
    public void RequestSync(int accountId) => _channel.Writer.TryWrite(accountId);

    // Consumer: trekt jobs één voor één uit de queue, op de achtergrond
    public ChannelReader<int> Reader => _channel.Reader;
}
