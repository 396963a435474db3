using System.Threading;
using System.Threading.Tasks;
using SmartMail.Domain.Entities;

namespace SmartMail.Application.Interfaces
{
    /// <summary>
    /// Queue-systeem voor AI-agent jobs.
    /// </summary>
    public interface IAiJobQueue
    {
        /// <summary>Voeg een taak toe aan de wachtrij.</summary>
        Task EnqueueAsync(AiJob job, CancellationToken ct = default);

        /// <summary>Haal de volgende taak op uit de wachtrij.</summary>
        Task<AiJob?> DequeueAsync(CancellationToken ct = default);

        /// <summary>Aantal wachtende taken.</summary>
        Task<int> GetPendingCountAsync(CancellationToken ct = default);

        /// <summary>Annuleer een wachtende taak.</summary>
        Task CancelAsync(int jobId, CancellationToken ct = default);

        /// <summary>
        /// Wek de achtergrondwerker onmiddellijk.
        /// </summary>
        Task TriggerAsync(CancellationToken ct = default);
    }
}
