// Stand-in for the agent's data contracts (Elderen.Data.Contracts): approval requests with their
// metadata, and the authenticator settings of an action. They cross the IPC channel to the agent
// service, so they are serializable.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Elderen.Data.Contracts.Agent.Approval
{
    /// <summary>Polling stops at Approved or any status after it.</summary>
    public enum ApprovalRequestStatusEnum
    {
        Pending,
        Approved,
        Disapproved,
        Denied,
    }

    [Serializable]
    public class MetadataValue
    {
        // Kept in its expanded "{namespace}name" form: XName is not serializable on every runtime.
        private readonly string _name;

        public MetadataValue(XName name, object value)
        {
            _name = name.ToString();
            Value = value;
        }

        public XName Name => XName.Get(_name);
        public object Value { get; set; }
    }

    [Serializable]
    public class MetadataValueCollection : Collection<MetadataValue>
    {
        public void Add(XName name, object value) => Add(new MetadataValue(name, value));

        public bool Contains(XName name) => this.Any(value => value.Name == name);

        public MetadataValue this[XName name] => this.First(value => value.Name == name);
    }

    [Serializable]
    public class ApprovalRequest
    {
        public Guid ApprovalRequestId { get; set; }
        public Guid ApprovalTypeId { get; set; }
        public ApprovalRequestStatusEnum Status { get; set; }
        public MetadataValueCollection Metadata { get; set; } = new MetadataValueCollection();
    }
}

namespace Elderen.Data.Contracts.Agent.ApplicationControl.Actions
{
    [Serializable]
    public class ExtendedProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class ExtendedPropertyCollection : KeyedCollection<string, ExtendedProperty>
    {
        /// <summary>Null when the property is not set.</summary>
        public new ExtendedProperty this[string name] => Contains(name) ? base[name] : null;

        protected override string GetKeyForItem(ExtendedProperty item) => item.Name;
    }

    /// <summary>
    /// A "Display XAML" action: the window's XAML and the settings the helper follows.
    /// </summary>
    [Serializable]
    public class DisplayXamlAction
    {
        public Guid Id { get; set; }
        public string Xaml { get; set; }
        public bool? RequireAuthentication { get; set; }
        public string UserGroupSid { get; set; }
        public bool VerifyGroupMembershipViaDC { get; set; }
        public Elderen.Agent.AgentVerifyGroupMembershipViaDCOption VerifyGroupMembershipViaDCOption { get; set; }
        public bool OfflineFallbackAllowed { get; set; }
        public bool IsEndpointApproval { get; set; }
        public AuthenticatorConfiguration AuthenticatorConfiguration { get; set; }
    }

    [Serializable]
    public class AuthenticatorConfiguration
    {
        /// <summary>A ChallengeType name, or its number.</summary>
        public string AuthenticatorChallengeType { get; set; }
        public Guid ClientId { get; set; }
        public string AuthorityUrl { get; set; }
        /// <summary>Seconds the whole authentication may take.</summary>
        public int Timeout { get; set; }
        public ExtendedPropertyCollection ExtendedProperties { get; set; } = new ExtendedPropertyCollection();
    }
}
