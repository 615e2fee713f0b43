// Stand-in for the agent service, the host RalleMex talks to over .NET remoting IPC. It publishes
// the local control (ipc://Elderen.Agent/LocalControlIpc.rem) and the application-control service
// (ipc://Elderen.Agent/LocalAcsControlIpc.rem), serves the actions in the folder "actions" beside
// it, and keeps approval requests and justifications in memory. On the console:
//   approve N / deny N   decide online approval request N
//   code SID             print the current challenge-response code for a user SID
using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using Elderen.Agent.ApplicationControl.Services;
using Microsoft.Win32;

namespace AgentService
{
    internal static class Program
    {
        private static int Main()
        {
            string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
            var serverId = new Guid(ConfigurationManager.AppSettings["ServerId"]);
            bool serverReachable = bool.Parse(ConfigurationManager.AppSettings["ServerReachable"]);
            var challengeLifetime = TimeSpan.FromMinutes(double.Parse(ConfigurationManager.AppSettings["OfflineChallengeLifetimeMinutes"]));

            // The challenge-response code of RalleMex is keyed on this server's id, looked up by
            // the registration URL without "/Agent/".
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Elderen\Agent\KnownServers", serverUrl.Replace("/Agent/", null), serverId.ToString());

            var properties = new Hashtable { ["portName"] = "Elderen.Agent" };
            var formatter = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            ChannelServices.RegisterChannel(new IpcServerChannel(properties, formatter), false);

            var localControl = new LocalControl(ActionStore.Load(AppDomain.CurrentDomain.BaseDirectory), serverUrl, serverReachable, challengeLifetime);
            RemotingServices.Marshal(localControl, "LocalControlIpc.rem", typeof(Elderen.Agent.Services.ILocalControl));
            RemotingServices.Marshal(new LocalAcsControl(), new Uri(LocalAcsControlFactory.LocalAcsControlUrl).AbsolutePath.TrimStart('/'), typeof(ILocalAcsControl));

            Console.WriteLine($"Agent service stand-in: ipc://Elderen.Agent/LocalControlIpc.rem and {LocalAcsControlFactory.LocalAcsControlUrl}, server {serverUrl} ({serverId}).");
            Console.WriteLine("Commands: approve N, deny N, code SID.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && (words[0] == "approve" || words[0] == "deny") && int.TryParse(words[1], out int number))
                {
                    localControl.Decide(number, words[0] == "approve");
                }
                else if (words.Length == 2 && words[0] == "code")
                {
                    Console.WriteLine($"Challenge-response code for {words[1]}: {ChallengeResponse.CurrentCode(serverId, words[1]):D6}");
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("Commands: approve N, deny N, code SID.");
                }
            }

            // Without a console the service keeps serving until it is stopped.
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
