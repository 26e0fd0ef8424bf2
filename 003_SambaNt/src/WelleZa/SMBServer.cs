/*
 * Wraps the SMBLibrary server so that its constructor and Start pass straight through to the base
 * class, with Start defaulting to SMB1 off, SMB2 and SMB3 on and a null inactivity timeout unless
 * the caller gives one.
 */
using System;
using System.Net;

using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Client;
using SMBLibrary.Server;

namespace WelleZa
{
    public class SMBServer : SMBLibrary.Server.SMBServer
    {
        public SMBServer(SMBShareCollection shares, GSSProvider securityProvider) : base(shares, securityProvider)
        {
        }

        public void Start(IPAddress serverAddress, SMBTransportType transport, int port, bool enableSMB1 = false, bool enableSMB2 = true, bool enableSMB3 = true, TimeSpan? connectionInactivityTimeout = null)
        {
            base.Start(serverAddress, transport, port, enableSMB1, enableSMB2, enableSMB3, connectionInactivityTimeout);
        }
    }
}
