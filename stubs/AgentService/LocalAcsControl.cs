// Part of the agent service stand-in: the application-control service, which keeps and prints the
// justifications users give.
using System;
using System.Collections.Generic;
using Elderen.Agent.ApplicationControl.Models;
using Elderen.Agent.ApplicationControl.Services;

namespace AgentService
{
    internal sealed class LocalAcsControl : MarshalByRefObject, ILocalAcsControl
    {
        private readonly List<ACJustificationInternal> _justifications = new List<ACJustificationInternal>();

        public override object InitializeLifetimeService() => null;

        public void RecordJustifcation(ACJustificationInternal justification)
        {
            lock (_justifications)
            {
                _justifications.Add(justification);
                Console.WriteLine($"Justification {_justifications.Count} by {justification.UserSid} for {justification.FilePath} {justification.Arguments} (policy {justification.PolicyId}): {justification.Justification}");
            }
        }
    }
}
