// Stand-in for the Unity components and assets that src/ uses (UnityEngine: Camera, Renderer, Material,
// Texture2D, AudioClip, AudioSource; UnityEngine.Events; UnityEngine.UI; UnityEngine.EventSystems;
// TMPro). Not Unity: nothing is drawn and no sound device is used.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Top-down: screen x and y are world x and z, added to the camera's position.</summary>
    public class Camera : Behaviour
    {
        public static Camera main => FindObjectOfType<Camera>();

        public Vector3 ScreenToWorldPoint(Vector3 position) => transform.position + new Vector3(position.x, 0, position.y);
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class Material : Object { }

    public class Texture2D : Object { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>There is no sound device: logs the clip's name and position.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => Debug.Log($"Sound {clip.name} at {position}");
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>Set by the host when the pointer is over the UI.</summary>
        public bool pointerOverUI;

        public static EventSystem current => FindObjectOfType<EventSystem>();

        public bool IsPointerOverGameObject() => pointerOverUI;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
