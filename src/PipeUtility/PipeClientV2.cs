/*
 * Adds nothing to PipeClient; it passes the pipe name straight to the base constructor.
 */
namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    public class PipeClientV2 : PipeClient
    {
        public PipeClientV2(string pipeName) : base(pipeName)
        {
        }
    }
}
