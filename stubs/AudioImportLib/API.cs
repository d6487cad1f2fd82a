// Stand-in for the AudioImportLib mod (not the mod itself), written from the one call that the
// mod makes through reflection: LoadAudioClip(path) decodes an mp3 file with NLayer and returns a
// clip that holds its samples.
using System.Collections.Generic;
using System.IO;
using NLayer;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        // A file with no mp3 frames in it throws.
        public static AudioClip LoadAudioClip(string path)
        {
            using (MpegFile file = new MpegFile(path))
            {
                List<float> samples = new List<float>();
                float[] buffer = new float[8192];
                int read;
                while ((read = file.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++) samples.Add(buffer[i]);
                }
                if (samples.Count == 0) throw new InvalidDataException("No mp3 audio in " + Path.GetFileName(path));
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Count / file.Channels,
                    file.Channels, file.SampleRate, false);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }
        }
    }
}
