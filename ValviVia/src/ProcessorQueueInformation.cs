/*
 * Groups one Processor with the Queue the Controller feeds it and the WaitQueue whose items the
 * Controller moves back to its general queue; the Controller creates all three together.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ValviVia
{
    public class ProcessorQueueInformation
    {
        private Processor processor;
        private Collection<ProcessQueueItem> queue;
        private Collection<ProcessQueueItem> waitQueue;

        public Processor Processor
        {
            get { return processor; }
            set { processor = value; }
        }

        public Collection<ProcessQueueItem> Queue
        {
            get { return queue; }
            set { queue = value; }
        }

        public Collection<ProcessQueueItem> WaitQueue
        {
            get { return waitQueue; }
            set { waitQueue = value; }
        }
    }
}
