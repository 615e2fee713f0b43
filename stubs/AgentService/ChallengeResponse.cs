// Part of the agent service stand-in: what a help desk reads out for RalleMex's challenge-response
// code, a six-digit time-based code (30-second steps) keyed on the server id and the user's SID.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;

namespace AgentService
{
    internal static class ChallengeResponse
    {
        public static int CurrentCode(Guid serverId, string userSid)
        {
            var sid = new SecurityIdentifier(userSid);
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            byte[] secret = new HMACSHA1(serverId.ToByteArray()).ComputeHash(sidBytes);

            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            byte[] hash = new HMACSHA1(secret).ComputeHash(BitConverter.GetBytes(step).Reverse().ToArray());
            int offset = hash[hash.Length - 1] & 0xF;
            int truncated = (hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return truncated % 1000000;
        }
    }
}
