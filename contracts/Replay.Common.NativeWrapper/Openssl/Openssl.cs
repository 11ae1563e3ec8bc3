using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.NativeWrapper.Openssl
{
    /// <summary>
    /// The product's wrapper over OpenSSL, here in managed code: reads a TLS server's certificate.
    /// </summary>
    public static class Openssl
    {
        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// The SHA-1 thumbprint of the certificate the server presents on the port (443 for -1), as
        /// upper-case hex without separators; null when no TLS handshake can be made.
        /// </summary>
        public static string GetSslThumbprint(string server, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(server, port > -1 ? port : 443).Wait(TimeoutMilliseconds))
                    {
                        return null;
                    }

                    X509Certificate certificate = null;
                    using (var stream = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) =>
                    {
                        certificate = cert;
                        return true;
                    }))
                    {
                        stream.ReadTimeout = TimeoutMilliseconds;
                        stream.AuthenticateAsClient(server);
                        return certificate?.GetCertHashString();
                    }
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is AggregateException || exception is System.IO.IOException
                || exception is System.Security.Authentication.AuthenticationException || exception is ObjectDisposedException)
            {
                return null;
            }
        }
    }
}
