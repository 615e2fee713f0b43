// Part of the agent service stand-in: the agent's local control. Approval requests live in memory;
// online ones are decided on the console, endpoint ones are recorded as the endpoint decided them,
// and offline ones are approved by the authorization code printed for their PIN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Elderen.Agent.Services;
using Elderen.Data.Contracts.Agent.ApplicationControl.Actions;
using Elderen.Data.Contracts.Agent.Approval;
using Elderen.Security;

namespace AgentService
{
    internal sealed class LocalControl : MarshalByRefObject, ILocalControl
    {
        private static readonly XName FilePath = "{urn://metadata.elderen.com/}FilePath";
        private static readonly XName IsEndpointApproval = "{urn://metadata.elderen.com/}IsEndpointApproval";
        private static readonly XName ApproverName = "{urn://metadata.elderen.com/}ApproverName";
        private static readonly XName OfflineFallbackEnabled = "{urn://metadata.elderen.com/}OfflineFallbackEnabled";
        private static readonly XName OfflineGeneratePinEnabled = "{urn://metadata.elderen.com/}OfflineGeneratePinEnabled";
        private static readonly XName ChallengeV1 = "{urn://metadata.elderen.com/}ChallengeV1";
        private static readonly XName VerifyFailureMessage = "{urn://metadata.elderen.com/}OfflineRequestVerifyFailureMessage";

        private readonly ActionStore _actions;
        private readonly string _serverUrl;
        private readonly bool _serverReachable;
        private readonly TimeSpan _challengeLifetime;
        private readonly byte[] _offlineKey = new byte[32];
        private readonly List<StoredRequest> _requests = new List<StoredRequest>();

        private sealed class StoredRequest
        {
            public int Number;
            public ApprovalRequest Request;
            public bool Consumed;
            public DateTime Created;
        }

        public LocalControl(ActionStore actions, string serverUrl, bool serverReachable, TimeSpan challengeLifetime)
        {
            _actions = actions;
            _serverUrl = serverUrl;
            _serverReachable = serverReachable;
            _challengeLifetime = challengeLifetime;
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(_offlineKey);
            }
        }

        public override object InitializeLifetimeService() => null;

        public DisplayXamlAction GetDisplayXamlAction(Guid actionId) => _actions.Get(actionId);

        public string GetRegistrationUrl() => _serverUrl;

        public ApprovalRequest RequestApproval(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            if (!_serverReachable)
            {
                if (!metadata.Contains(OfflineFallbackEnabled))
                {
                    throw new InvalidOperationException($"The server {_serverUrl} cannot be reached.");
                }
                Console.WriteLine($"Server unreachable: offline PIN generation offered for {Value(metadata, FilePath)}.");
                var offline = new ApprovalRequest { ApprovalRequestId = Guid.NewGuid(), ApprovalTypeId = approvalTypeId };
                offline.Metadata.Add(OfflineGeneratePinEnabled, true);
                return offline;
            }

            bool endpoint = metadata.Contains(IsEndpointApproval) && Equals(metadata[IsEndpointApproval].Value, true);
            var stored = Store(approvalTypeId, metadata, endpoint ? ApprovalRequestStatusEnum.Approved : ApprovalRequestStatusEnum.Pending);
            Console.WriteLine(endpoint
                ? $"Endpoint approval {stored.Number} ({stored.Request.ApprovalRequestId}) recorded as approved by {Value(metadata, ApproverName) ?? "the user"}: {Value(metadata, FilePath)}"
                : $"Approval request {stored.Number} ({stored.Request.ApprovalRequestId}) pending: {Value(metadata, FilePath)}. Type 'approve {stored.Number}' or 'deny {stored.Number}'.");
            return stored.Request;
        }

        public ApprovalRequest GetExistingApproval(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            lock (_requests)
            {
                return _requests.LastOrDefault(r => !r.Consumed
                    && r.Request.ApprovalTypeId == approvalTypeId
                    && r.Request.Status == ApprovalRequestStatusEnum.Approved
                    && string.Equals(Value(r.Request.Metadata, FilePath), Value(metadata, FilePath), StringComparison.OrdinalIgnoreCase))?.Request;
            }
        }

        public ApprovalRequest[] GetApprovalRequests(Guid[] approvalRequestIds)
        {
            lock (_requests)
            {
                return _requests.Where(r => approvalRequestIds.Contains(r.Request.ApprovalRequestId)).Select(r => r.Request).ToArray();
            }
        }

        public void ConsumeApproval(Guid approvalRequestId, MetadataValueCollection metadata)
        {
            var stored = Find(approvalRequestId);
            lock (_requests)
            {
                stored.Consumed = true;
                foreach (var value in metadata)
                {
                    if (stored.Request.Metadata.Contains(value.Name))
                    {
                        stored.Request.Metadata.Remove(stored.Request.Metadata[value.Name]);
                    }
                    stored.Request.Metadata.Add(value);
                }
            }
            Console.WriteLine($"Approval {stored.Number} consumed: {string.Join(", ", metadata.Select(m => $"{m.Name.LocalName}={m.Value}"))}");
        }

        public ApprovalRequest RequestOfflineApproval(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            string pin;
            using (var random = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                random.GetBytes(bytes);
                pin = (BitConverter.ToUInt32(bytes, 0) % 100000000).ToString("D8").Insert(4, "-");
            }
            metadata.Add(ChallengeV1, pin);
            var stored = Store(approvalTypeId, metadata, ApprovalRequestStatusEnum.Pending);
            Console.WriteLine($"Offline request {stored.Number} ({stored.Request.ApprovalRequestId}) for {Value(metadata, FilePath)}: PIN {pin}, authorization code {AuthorizationCode(pin)}.");
            return stored.Request;
        }

        public ApprovalRequest VerifyApprovalAuthCode(Guid approvalRequestId, string authCode)
        {
            var stored = Find(approvalRequestId);
            if (DateTime.UtcNow - stored.Created > _challengeLifetime)
            {
                throw new SecureHashChallengeValidationFailedExceptionException("The offline challenge has expired.");
            }

            string pin = Value(stored.Request.Metadata, ChallengeV1);
            if (authCode.Replace("-", string.Empty).Replace(" ", string.Empty) == AuthorizationCode(pin))
            {
                stored.Request.Status = ApprovalRequestStatusEnum.Approved;
                Console.WriteLine($"Offline request {stored.Number} approved by its authorization code.");
                return stored.Request;
            }

            Console.WriteLine($"Offline request {stored.Number}: wrong authorization code.");
            var refused = new ApprovalRequest
            {
                ApprovalRequestId = stored.Request.ApprovalRequestId,
                ApprovalTypeId = stored.Request.ApprovalTypeId,
                Status = ApprovalRequestStatusEnum.Disapproved,
            };
            refused.Metadata.Add(VerifyFailureMessage, "The authorization code is not correct.");
            return refused;
        }

        public void Decide(int number, bool approve)
        {
            lock (_requests)
            {
                var stored = _requests.FirstOrDefault(r => r.Number == number);
                if (stored == null || stored.Request.Status != ApprovalRequestStatusEnum.Pending)
                {
                    Console.WriteLine($"No pending request {number}.");
                    return;
                }
                stored.Request.Status = approve ? ApprovalRequestStatusEnum.Approved : ApprovalRequestStatusEnum.Denied;
                Console.WriteLine($"Approval request {number} {stored.Request.Status}.");
            }
        }

        /// <summary>Eight digits an approver reads out for the PIN, keyed by this run's secret.</summary>
        private string AuthorizationCode(string pin)
        {
            using (var hmac = new HMACSHA256(_offlineKey))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(pin));
                return (BitConverter.ToUInt32(hash, 0) % 100000000).ToString("D8");
            }
        }

        private StoredRequest Store(Guid approvalTypeId, MetadataValueCollection metadata, ApprovalRequestStatusEnum status)
        {
            lock (_requests)
            {
                var stored = new StoredRequest
                {
                    Number = _requests.Count + 1,
                    Created = DateTime.UtcNow,
                    Request = new ApprovalRequest { ApprovalRequestId = Guid.NewGuid(), ApprovalTypeId = approvalTypeId, Status = status, Metadata = metadata },
                };
                _requests.Add(stored);
                return stored;
            }
        }

        private StoredRequest Find(Guid approvalRequestId)
        {
            lock (_requests)
            {
                return _requests.FirstOrDefault(r => r.Request.ApprovalRequestId == approvalRequestId)
                    ?? throw new ArgumentException($"Unknown approval request {approvalRequestId}.", nameof(approvalRequestId));
            }
        }

        private static string Value(MetadataValueCollection metadata, XName name) => metadata.Contains(name) ? metadata[name].Value?.ToString() : null;
    }
}
