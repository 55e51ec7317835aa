using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using IXVEVO.Omen.Core.Common.Utilities;
using Newtonsoft.Json;

namespace IXVEVO.Omen.Core.Common.PipeUtility
{
    /// <summary>
    /// Serves one client at a time on a named pipe. Each UTF-8 line the client writes is one
    /// PerseusRevMsg in JSON, handed to the callback.
    /// </summary>
    public class PipeServerV2
    {
        private readonly string _pipeName;
        private readonly Action<object> _callback;

        public PipeServerV2(string pipeName, Action<object> callback)
        {
            _pipeName = pipeName;
            _callback = callback;
        }

        public void StartServer()
        {
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            NamedPipeServerStream listening = null;

            while (true)
            {
                try
                {
                    using (NamedPipeServerStream client = listening ?? NewInstance())
                    {
                        listening = null;
                        client.WaitForConnection();
                        // The next instance listens before this client is served and let go, so a
                        // client that connects meanwhile waits its turn instead of being dropped.
                        listening = NewInstance();

                        using (StreamReader reader = new StreamReader(client, Encoding.UTF8))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                HandleLine(line);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OMENEventSource.Log.Error($"PipeServerV2.Serve() exception = {ex}");
                }
            }
        }

        private NamedPipeServerStream NewInstance()
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        /// <summary>
        /// A bad line, or a callback that throws, is logged and skipped: the next line still acts.
        /// </summary>
        private void HandleLine(string line)
        {
            try
            {
                _callback(JsonConvert.DeserializeObject<PerseusRevMsg>(line));
            }
            catch (Exception ex)
            {
                OMENEventSource.Log.Error($"PipeServerV2.HandleLine() exception = {ex}");
            }
        }
    }
}
