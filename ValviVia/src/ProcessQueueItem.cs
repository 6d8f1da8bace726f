/*
 * Holds one queued job as a double ID and type; Processor truncates the type to int to choose a
 * procedure.
 */
namespace ValviVia
{
    public class ProcessQueueItem
    {
        private double asynchID;
        private double asynchType;

        public double AsynchID
        {
            get { return asynchID; }
            set { asynchID = value; }
        }

        public double AsynchType
        {
            get { return asynchType; }
            set { asynchType = value; }
        }
    }
}
