/*
 * Holds at most one draw callback. Register accepts the first callback, or the same one again, and
 * refuses any other until Unregister or Clear removes it.
 */
using System;

namespace CalnoLio
{
    sealed class HostPanel
    {
        Action draw;
        internal bool Present { get { return draw != null; } }
        internal bool Register(Action callback)
        {
            if (callback == null || (draw != null && draw != callback)) return false;
            draw = callback; return true;
        }
        internal void Unregister(Action callback) { if (draw == callback) draw = null; }
        internal void Clear() { draw = null; }
        internal void Draw() { if (draw != null) draw(); }
    }
}
