// Part of the agent service stand-in: the actions it serves, one DisplayXamlAction serialized as
// XML per file in the folder "actions".
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;

namespace AgentService
{
    internal sealed class ActionStore
    {
        private readonly Dictionary<Guid, DisplayXamlAction> _actions = new Dictionary<Guid, DisplayXamlAction>();

        public static ActionStore Load(string baseDirectory)
        {
            var store = new ActionStore();
            var serializer = new XmlSerializer(typeof(DisplayXamlAction));
            foreach (string file in Directory.GetFiles(Path.Combine(baseDirectory, "actions"), "*.xml"))
            {
                using (var reader = File.OpenRead(file))
                {
                    var action = (DisplayXamlAction)serializer.Deserialize(reader);
                    store._actions[action.Id] = action;
                    Console.WriteLine($"Action {action.Id} from {Path.GetFileName(file)}.");
                }
            }
            return store;
        }

        public DisplayXamlAction Get(Guid actionId)
            => _actions.TryGetValue(actionId, out var action) ? action : throw new ArgumentException($"Unknown action {actionId}.", nameof(actionId));
    }
}
