/*
 * Holds a server name and port and builds a summary from them; GetSummary copies both values and
 * sets DisplayName to the fixed text "DisplayName", while Dispose releases nothing.
 */
using System;
using System.Management;
using Replay.Common.Contracts.Virtualization.HyperV;


namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public sealed class HyperVServer : IHyperVServer, IDisposable
    {
        public string Server { get; set; }

        public int Port { get; set; }


        public HyperVServerSummary GetSummary()
        {

            var self = new HyperVServerSummary()
            {
                Server = Server,
                Port = Port,
                DisplayName = "DisplayName"
            };

            return self;
        }

        public void Dispose()
        {
        }
    }
}
