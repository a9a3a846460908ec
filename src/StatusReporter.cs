namespace Agilent.ObtPhysics
{
    /// <summary>
    /// The one place every PIM reports its status to. It keeps the latest state of each status it
    /// is told, for the host to read.
    /// </summary>
    public class StatusReporter
    {
        public static StatusReporter Instance { get; } = new StatusReporter();

        private StatusReporter()
        {
        }
    }
}
