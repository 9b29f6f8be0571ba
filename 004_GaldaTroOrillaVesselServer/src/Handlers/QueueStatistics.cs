/*
 * Groups one QueueInfo count-and-size pair for each queue: incoming, normal, priority and hold
 * outgoing, transactions and temporary.
 */
namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class QueueStatistics
    {
        public QueueInfo InQueueInfo { get; set; }

        public QueueInfo OutQueueNormalInfo { get; set; }

        public QueueInfo OutQueuePriorityInfo { get; set; }

        public QueueInfo OutQueueHoldInfo { get; set; }

        public QueueInfo TransactionsInfo { get; set; }

        public QueueInfo TemporaryInfo { get; set; }
    }
}
