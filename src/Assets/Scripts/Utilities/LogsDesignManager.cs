using UnityEngine;

namespace Assets.Scripts.Utilities.Utilits
{
    /// <summary>
    /// Writes a message to the log in a colour, with Unity's rich-text colour tag.
    /// </summary>
    public static class LogsDesignManager
    {
        public static void Log(Color32 color, object message)
        {
            Debug.Log($"<color=#{color.r:X2}{color.g:X2}{color.b:X2}>{message}</color>");
        }
    }
}
