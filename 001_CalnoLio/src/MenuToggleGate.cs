/*
 * Accepts at most one toggle per frame number: a repeat of the last accepted frame returns false.
 */
namespace CalnoLio
{
    sealed class MenuToggleGate
    {
        int lastFrame = -1;
        internal bool Accept(int frame)
        {
            if (frame == lastFrame) return false;
            lastFrame = frame; return true;
        }
    }
}
