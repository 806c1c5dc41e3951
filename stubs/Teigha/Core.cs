// Stand-in for the ODA drawings SDK (namespace Teigha.Core), written from the calls that src/
// makes. It checks no credentials: every activation is refused.
using System.Collections.Generic;

namespace Teigha.Core
{
    public class OdError : System.Exception
    {
        public OdError(string description) : base(description)
        {
        }

        public string description()
        {
            return Message;
        }
    }

    public static class Globals
    {
        /// <summary>
        /// The licence check. The stand-in cannot check ODA credentials, so it always refuses.
        /// </summary>
        public static void odActivate(string userInfo, string userSignature)
        {
            throw new OdError("Activation refused: the drawings SDK stand-in cannot check ODA credentials");
        }
    }

    public class RxSystemServicesImpl
    {
    }

    public class OdCmEntityColor
    {
        public enum Items_ColorMethod { kByLayer, kByBlock, kByColor, kByColorIndex, kForeground, kByDgnIndex = 197 }
    }

    public class MemoryTransaction
    {
        internal MemoryTransaction()
        {
        }
    }

    /// <summary>
    /// Keeps the open transactions; the passes' parallel tasks share the one instance.
    /// </summary>
    public class MemoryManager
    {
        private static readonly MemoryManager instance = new MemoryManager();
        private readonly HashSet<MemoryTransaction> open = new HashSet<MemoryTransaction>();

        public static MemoryManager GetMemoryManager()
        {
            return instance;
        }

        public MemoryTransaction StartTransaction(int threadId)
        {
            var transaction = new MemoryTransaction();
            lock (open)
            {
                open.Add(transaction);
            }
            return transaction;
        }

        public void StopTransaction(MemoryTransaction transaction)
        {
            lock (open)
            {
                open.Remove(transaction);
            }
        }

        public void StopAll()
        {
            lock (open)
            {
                open.Clear();
            }
        }
    }
}
