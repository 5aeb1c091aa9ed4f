// Stand-in for the engine's IMGUI system (UnityEngine.dll): runs OnGUI for each input event and
// once for repaint. (Temporary: the full GUI stand-in replaces this file.)
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class IMGUI
    {
        internal static void Frame(List<Event> events, Action onGUI)
        {
            foreach (var e in events) { Event.current = e; onGUI(); }
            Event.current = new Event { type = EventType.Repaint, mousePosition = Input.pointer };
            onGUI();
        }
    }
}
