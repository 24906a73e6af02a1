// Stand-ins for TextMeshPro (Il2CppTMPro), uGUI's InputField and EventSystem, and the game's chat
// panel (Il2Cpp.ChatPanel). Focus is set by the host.
using System.Linq;
using UnityEngine;

namespace Il2CppTMPro
{
    public sealed class TMP_InputField : Object
    {
        public bool isFocused { get; set; }
    }

    public sealed class TMP_FontAsset : Object
    {
        public Font sourceFontFile { get; set; }
    }
}

namespace Il2Cpp
{
    public sealed class ChatPanel : Object
    {
        public Il2CppTMPro.TMP_InputField chatInput;
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : Object
    {
        public bool isFocused { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Object
    {
        public static EventSystem current => FindObjectsOfType<EventSystem>().FirstOrDefault();
        public GameObject currentSelectedGameObject { get; set; }
    }
}
