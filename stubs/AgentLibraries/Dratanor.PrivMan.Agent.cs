// Stand-in for the helper payload (ACActionLib) that the agent hands to the helper it starts. The
// payload is read from these environment variables:
//   PRIVMAN_HELPER_TARGET_PID           process id of the held program (the target)
//   PRIVMAN_HELPER_TARGET_PROGRAM       its program file
//   PRIVMAN_HELPER_TARGET_COMMAND_LINE  its command line
//   PRIVMAN_HELPER_PARENT_PID           process id of the target's parent
//   PRIVMAN_HELPER_PARENT_PROGRAM       the parent's program file
//   PRIVMAN_HELPER_SECURE_EXIT_EVENT    name of the event that releases the target when set
// Handles are opened and events set and waited on through the Windows calls (off Windows the
// handles are IntPtr.Zero).
using System;
using System.Runtime.InteropServices;

namespace Dratanor.PrivMan.Agent
{
    public static class ACActionLib
    {
        private const uint Synchronize = 0x00100000;
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint EventModifyState = 0x0002;

        public static bool HasHelperApplicationPayload() => !string.IsNullOrEmpty(Variable("TARGET_PID"));

        public static uint GetHelperApplicationTargetProcessID() => ProcessId("TARGET_PID");

        public static IntPtr GetHelperApplicationTargetProcessHandle()
            => Native(() => NativeMethods.OpenProcess(Synchronize | ProcessQueryLimitedInformation, false, GetHelperApplicationTargetProcessID()));

        public static string GetHelperApplicationTargetProcessProgramFileSpec() => Variable("TARGET_PROGRAM");

        public static string GetHelperApplicationTargetProcessCommandLine() => Variable("TARGET_COMMAND_LINE");

        public static uint GetHelperApplicationTargetProcessParentID() => ProcessId("PARENT_PID");

        public static string GetHelperApplicationTargetProcessParentProgramFileSpec() => Variable("PARENT_PROGRAM");

        public static IntPtr GetHelperApplicationSecureExitEventHandle()
        {
            string name = Variable("SECURE_EXIT_EVENT");
            return string.IsNullOrEmpty(name) ? IntPtr.Zero : Native(() => NativeMethods.OpenEvent(EventModifyState | Synchronize, false, name));
        }

        /// <summary>Returns the NTSTATUS of NtSetEvent, 0 on success.</summary>
        public static int SetEvent(IntPtr eventHandle) => NativeMethods.NtSetEvent(eventHandle, IntPtr.Zero);

        /// <summary>Returns 0 (WAIT_OBJECT_0) when the handle is signalled.</summary>
        public static uint WaitForSingleObject(IntPtr handle, bool alertable, int milliseconds)
            => NativeMethods.WaitForSingleObjectEx(handle, (uint)milliseconds, alertable);

        private static string Variable(string name) => Environment.GetEnvironmentVariable("PRIVMAN_HELPER_" + name);

        private static uint ProcessId(string name) => uint.TryParse(Variable(name), out uint id) ? id : 0;

        private static IntPtr Native(Func<IntPtr> open)
        {
            try
            {
                return open();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return IntPtr.Zero;
            }
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr OpenEvent(uint desiredAccess, bool inheritHandle, string name);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint WaitForSingleObjectEx(IntPtr handle, uint milliseconds, bool alertable);

            [DllImport("ntdll.dll")]
            public static extern int NtSetEvent(IntPtr eventHandle, IntPtr previousState);
        }
    }
}
