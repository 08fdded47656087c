/*
 * Recognises one exact shape of raw network event and extracts a view id and a lit flag from it.
 */
using Photon.Pun;
using Zorro.Core;

namespace CalnoLio
{
    static class HipLanternMessage
    {
        internal static bool TryRead(byte code, object payload, out int view, out bool lit)
        {
            view = 0; lit = false;
            object[] data = payload as object[];
            // Only code 147 with exactly four elements passes: 204, the AllBuffered target byte, a
            // positive int view, then a bool. Anything else returns view 0 and lit false.
            if (code != 147 || data == null || data.Length != 4 || !(data[0] is int) || (int)data[0] != 204 ||
                !(data[1] is byte) || (byte)data[1] != (byte)RpcTarget.AllBuffered || !(data[2] is int) || (int)data[2] <= 0 || !(data[3] is bool))
                return false;
            view = (int)data[2]; lit = (bool)data[3];
            return true;
        }
    }
}
