/*
 * Reads a machine identifier from a native library in two calls. A first call with an empty buffer
 * returns the byte size, a buffer of that size is allocated, and a second call fills it. The bytes
 * are decoded as UTF-16 and returned. The native entry point is chosen by process bitness, and
 * every failure is logged and rethrown.
 */
namespace SC.Server.Business.Licensing
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using Ninject;
    using SC.Common;

    public class UniqueMachineIDGetter : IMachineIDGetter
    {
        protected readonly ILoggingService logger;

        /// <summary>
        /// Ninject uses this constructor; a null logger throws ArgumentNullException at
        /// construction.
        /// </summary>
        [Inject]
        public UniqueMachineIDGetter(ILoggingService logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            this.logger = logger;
        }

        /// <summary>
        /// The same entry point exists in two libraries, one for each process bitness; SetLastError
        /// lets GetLastWin32Error report the native failure code.
        /// </summary>
        [DllImport("mbcut.dll", EntryPoint = "GetUniqueMachineId", CharSet = CharSet.Unicode, SetLastError = true ,CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetUniqueMachineId_64(IntPtr buffer, uint size);

        [DllImport("mbcut32.dll", EntryPoint = "GetUniqueMachineId", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GetUniqueMachineId_32(IntPtr buffer, uint size);

        /// <summary>
        /// Gets the machine's id.
        /// </summary>
        /// <returns>The machine's id</returns>
        public string GetMachineID()
        {
            this.logger.Debug("Entering GetMachineID");

            string machineID = null;

            try
            {
                // A zero pointer and zero length only ask for the size; a zero result has already
                // become a Win32Exception inside the helper.
                int neededSize = GetUniqueMachineId(IntPtr.Zero, 0);

                IntPtr buffer = Marshal.AllocHGlobal(neededSize);

                try
                {
                    // The second call's return value replaces the size, and only that many bytes
                    // are copied out.
                    neededSize = GetUniqueMachineId(buffer, neededSize);

                    var resultBytes = new byte[neededSize];
                    Marshal.Copy(buffer, resultBytes, 0, neededSize);

                    // Encoding.Unicode is UTF-16 little-endian, two bytes per character, matching
                    // the CharSet.Unicode imports.
                    machineID = Encoding.Unicode.GetString(resultBytes);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }

                if (String.IsNullOrEmpty(machineID))
                {
                    throw new Exception("Could not get the machine ID.");
                }

                this.logger.Debug("Got machine ID: {0}", machineID);
            }
            catch (Exception ex)
            {
                this.logger.Error("Error getting the machine ID: {0}", ex);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }

            return machineID;
        }

        private static int GetUniqueMachineId(IntPtr buffer, int bufferLength)
        {
            uint neededSize;

            // detect 32/64 bit process
            switch (IntPtr.Size)
            {
                // A 4-byte pointer means a 32-bit process and 8 bytes means 64-bit; any other size
                // throws NotSupportedException.
                case 4:
                    neededSize = GetUniqueMachineId_32(buffer, (uint)bufferLength);
                    break;
                case 8:
                    neededSize = GetUniqueMachineId_64(buffer, (uint)bufferLength);
                    break;

                default:
                    throw new NotSupportedException(
                        string.Format("{0}-bit processes are not supported", IntPtr.Size * 8));
            }

            if (neededSize == 0)
            {
                // API call failed, retrieve the Win32 error code
                // and convert it to a .Net exception.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return (int)neededSize;
        }
    }
}
