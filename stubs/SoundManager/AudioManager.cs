// Stand-in for the sound manager (namespace Ijusan.SoundManager): the game's clips and a player that
// plays the clip an index names through AudioSource.PlayClipAtPoint. Not the real sound manager.
using UnityEngine;

namespace Ijusan.SoundManager
{
    public class AudioClipsInfo : ScriptableObject
    {
        public AudioClip[] clips;
    }

    public class AudioManager
    {
        readonly AudioClipsInfo _audioClipsInfo;

        public AudioManager(AudioClipsInfo audioClipsInfo) => _audioClipsInfo = audioClipsInfo;

        /// <summary>The index string is the clip's position in the list; one that names no clip plays nothing.</summary>
        public void Play(string indexString, Vector3 position)
        {
            if (int.TryParse(indexString, out var index) && index >= 0 && index < _audioClipsInfo.clips.Length)
                AudioSource.PlayClipAtPoint(_audioClipsInfo.clips[index], position);
        }
    }
}
