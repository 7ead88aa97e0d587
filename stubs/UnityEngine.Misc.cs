// Stand-in for the Unity engine's camera, canvas, audio and animator: plain holders, no screen and no sound device.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // No tag is checked here, so any active, enabled camera can be returned, unlike
                // the engine, which looks only for a camera tagged MainCamera.
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class AudioClip : Object
    {
        private float[] data = new float[0];
        private int channels;

        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.data = new float[lengthSamples * channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // isPlaying is never cleared again, whereas in the engine it turns false once a
            // non-looping clip ends.
            isPlaying = clip != null;
        }
    }

    public class Animator : Behaviour
    {
    }
}
