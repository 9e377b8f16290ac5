// Stand-in for the config-manager plug-in of a network terminal, another program: a TCP listener on
// 127.0.0.1 that speaks <BOC>...<EOC> messages. It sends a challenge, accepts only the challenge
// encrypted with its key (EncryptionFunctions.EncryptUsingAES), then answers SETDATETIME,
// GETDATETIME, SETCONFIG with APPLYCFG, GETCONFIG and CONNCLOSE, keeping the configuration XML and
// the date and time it was given.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LORRIVEX.Utils;

namespace LORRIVEX.Comms.Devices.StandIns
{
    public class ConfigManagerStandIn : LoopbackListener
    {
        private static readonly Regex Message = new Regex("<BOC>(.*?)<EOC>", RegexOptions.Singleline);

        /// <summary>The shared key the answer to the challenge must be encrypted with.</summary>
        public string Key { get; set; } = "YOUR_SHARED_SECRET_KEY";

        /// <summary>The applied configuration; GETCONFIG sends it.</summary>
        public string ConfigurationXml { get; set; } = "<Configuration />";

        /// <summary>The date and time SETDATETIME gave; GETDATETIME sends it.</summary>
        public DateTime DateTime { get; set; } = new DateTime(2001, 1, 1);

        /// <summary>Whether GETDATETIME is followed by the date; when false the plug-in sends none.</summary>
        public bool SendsDateTime { get; set; } = true;

        public ConfigManagerStandIn()
            : base(0)
        {
        }

        protected override void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StringBuilder received = new StringBuilder();
                string challenge = Guid.NewGuid().ToString("N");
                string state = "AUTHENTICATE";
                string pendingConfiguration = null;
                byte[] chunk = new byte[4096];
                try
                {
                    Send(stream, challenge);
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        received.Append(Encoding.Latin1.GetString(chunk, 0, count));
                        Match match;
                        while ((match = Message.Match(received.ToString())).Success)
                        {
                            received.Remove(0, match.Index + match.Length);
                            string message = match.Groups[1].Value;
                            switch (state)
                            {
                                case "AUTHENTICATE":
                                    if (message != EncryptionFunctions.EncryptUsingAES(challenge, Key))
                                    {
                                        Send(stream, "REFUSED");
                                        return;
                                    }
                                    Send(stream, "OK");
                                    state = "READY";
                                    break;
                                case "SETDATETIME":
                                    DateTime = DateTime.Parse(message, new CultureInfo("en-US"));
                                    Send(stream, "SETDATETIMEOK");
                                    state = "READY";
                                    break;
                                case "SETCONFIG":
                                    pendingConfiguration = message;
                                    state = "READY";
                                    break;
                                default:
                                    switch (message)
                                    {
                                        case "SETDATETIME":
                                        case "SETCONFIG":
                                            Send(stream, message);
                                            state = message;
                                            break;
                                        case "GETDATETIME":
                                            Send(stream, message);
                                            if (SendsDateTime)
                                                Send(stream, DateTime.ToString("s", new CultureInfo("en-US")));
                                            break;
                                        case "GETCONFIG":
                                            Send(stream, message);
                                            Send(stream, ConfigurationXml);
                                            break;
                                        case "APPLYCFG":
                                            if (pendingConfiguration != null)
                                                ConfigurationXml = pendingConfiguration;
                                            pendingConfiguration = null;
                                            break;
                                        case "CONNCLOSE":
                                            return;
                                    }
                                    break;
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        private static void Send(NetworkStream stream, string message)
        {
            byte[] data = Encoding.Latin1.GetBytes("<BOC>" + message + "<EOC>");
            stream.Write(data, 0, data.Length);
        }
    }
}
