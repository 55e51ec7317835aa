namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    /// <summary>
    /// One message from the companion app: a JSON line such as {"FuncType":0}.
    /// </summary>
    public class PerseusRevMsg
    {
        public int FuncType { get; set; }
    }
}
