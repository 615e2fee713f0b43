// Stand-in for the agent's service contracts (Elderen.Agent.Services and
// Elderen.Agent.ApplicationControl.*): the local control and application-control service that the
// agent service publishes over IPC, the justification record, and command-line parsing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Text;
using Elderen.Agent.ApplicationControl.Models;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;
using Elderen.Data.Contracts.Agent.Approval;

namespace Elderen.Agent.Services
{
    public interface ILocalControl
    {
        ApprovalRequest RequestApproval(Guid approvalTypeId, MetadataValueCollection metadata);

        /// <summary>An approved, unconsumed request of that type for the same file, or null.</summary>
        ApprovalRequest GetExistingApproval(Guid approvalTypeId, MetadataValueCollection metadata);

        ApprovalRequest[] GetApprovalRequests(Guid[] approvalRequestIds);

        void ConsumeApproval(Guid approvalRequestId, MetadataValueCollection metadata);

        ApprovalRequest RequestOfflineApproval(Guid approvalTypeId, MetadataValueCollection metadata);

        ApprovalRequest VerifyApprovalAuthCode(Guid approvalRequestId, string authCode);

        string GetRegistrationUrl();

        /// <summary>Throws for an unknown action id.</summary>
        DisplayXamlAction GetDisplayXamlAction(Guid actionId);
    }
}

namespace Elderen.Agent.ApplicationControl.Models
{
    [Serializable]
    public class ACJustificationInternal
    {
        public Dictionary<Guid, string> FileHahes { get; set; }
        public Dictionary<Guid, string> ParentFileHahes { get; set; }
        public Dictionary<Guid, string> SecondaryFileHahes { get; set; }
        public string Arguments { get; set; }
        public Guid PolicyId { get; set; }
        public string FilePath { get; set; }
        public string UserSid { get; set; }
        public string Justification { get; set; }
    }
}

namespace Elderen.Agent.ApplicationControl.Services
{
    public interface ILocalAcsControl
    {
        void RecordJustifcation(ACJustificationInternal justification);
    }

    public static class LocalAcsControlFactory
    {
        public static string LocalAcsControlUrl => "ipc://Elderen.Agent/LocalAcsControlIpc.rem";

        /// <summary>A proxy to the agent's application-control service; the IPC client channel must be registered.</summary>
        public static ILocalAcsControl GetLocalACSControl(bool secure)
        {
            var channelData = new ChannelDataStore(new[] { LocalAcsControlUrl });
            channelData["secure"] = secure;
            return (ILocalAcsControl)Activator.GetObject(typeof(ILocalAcsControl), LocalAcsControlUrl, channelData);
        }
    }
}

namespace Elderen.Agent.ApplicationControl.Utils
{
    public class CommandLineParser
    {
        /// <summary>
        /// Splits on white space and on the given separator characters. Double and single
        /// (PowerShell) quotes keep their text together and are dropped. Each token comes with the
        /// index just past it in the command line.
        /// </summary>
        public IEnumerable<(int end, string next)> ParseWithPowershellSupport(string commandLine, string separators)
        {
            var token = new StringBuilder();
            bool inToken = false;
            char quote = '\0';
            for (int i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    else token.Append(c);
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(c) || separators.IndexOf(c) >= 0)
                {
                    if (inToken) yield return (i, token.ToString());
                    token.Clear();
                    inToken = false;
                }
                else
                {
                    token.Append(c);
                    inToken = true;
                }
            }
            if (inToken) yield return (commandLine.Length, token.ToString());
        }
    }

    public interface IProcessUtils
    {
        string GetCommandLineWithoutExecutableName(string commandLine);
    }

    public class ProcessUtils : IProcessUtils
    {
        private readonly CommandLineParser _parser;

        public ProcessUtils(CommandLineParser parser)
        {
            _parser = parser;
        }

        /// <summary>The command line after its first token (the executable, quoted or not), trimmed.</summary>
        public string GetCommandLineWithoutExecutableName(string commandLine)
        {
            var executable = _parser.ParseWithPowershellSupport(commandLine, string.Empty).FirstOrDefault();
            return executable.next == null ? string.Empty : commandLine.Substring(executable.end).Trim();
        }
    }
}
