/*
 * Holds a named pipe's name, set once in the constructor and read-only afterwards.
 */
namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    public class PipeClient
    {
        public string PipeName { get; }

        public PipeClient(string pipeName)
        {
            PipeName = pipeName;
        }
    }
}
