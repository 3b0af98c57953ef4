/*
 * Files a character ships beside its plug-in, read at startup: icons and portraits (PNG), voice lines
 * (WAV read as plain PCM, MP3 decoded by NLayer). Nothing ships by default, so every loader answers a
 * missing file with null (or the caller's drawn fallback) and every player stays quiet on null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// LoadSound finds a file, decodes it with ReadMp3 or ReadWav into interleaved float samples,
    /// and then fills in the name, volume and duration; the Unity AudioClip is built only when Clip
    /// is first read. Textures, sprites and clips made here go into the static kept list.
    /// PlayAttackSound checks the static speaking map for the speaker's live line and then either
    /// cuts it, stays silent, or plays over it. PlayClip spawns a 3D AudioSource object that
    /// destroys itself after the clip, and DelayedStart holds back Play when a delay is given.
    /// </summary>
    internal static class GojoAssets
    {
        // Voices carry across a fight but fade out past a large arena.
        private const float MinDistance = 8f;
        private const float MaxDistance = 120f;
        // A moment past the clip's end before its object goes, so the tail is never cut.
        private const float Tail = 0.1f;
        /// <summary>
        /// A 256-pixel icon therefore spans 2.56 world units.
        /// </summary>
        private const float PixelsPerUnit = 100f;
        /// <summary>
        /// The count of samples per channel asked of the MP3 decoder on each read; for stereo the
        /// buffer holds 8192 floats.
        /// </summary>
        private const int ReadChunk = 4096;

        // Assets made here live for the whole process: the game would otherwise unload what no scene
        // references when a stage changes.
        private static readonly List<UnityEngine.Object> kept = new List<UnityEngine.Object>();
        // The line each speaker is saying now, so one voice does not talk over itself.
        private static readonly Dictionary<string, GameObject> speaking = new Dictionary<string, GameObject>();

        /// <summary>
        /// Decoded PCM with its format; Duration is frames divided by Frequency, where a frame
        /// holds one sample per channel.
        /// </summary>
        internal sealed class DecodedAttackSound
        {
            internal string Name;
            internal float Duration;
            internal float Volume = 1f;
            internal int Channels;
            internal int Frequency;
            // Interleaved, -1 to 1.
            internal float[] Samples;
            /// <summary>
            /// Cache that stays null until Clip is first read.
            /// </summary>
            private AudioClip clip;

            internal AudioClip Clip
            {
                get
                {
                    // Returns the cache, or null when there are no samples or no channels; the
                    // Channels check also guards the division below.
                    if (clip || Samples == null || Channels <= 0) return clip;
                    // The length is in frames: 88200 interleaved stereo samples make 44100 frames,
                    // one second at 44100 Hz. The last argument false means the data is set once,
                    // not streamed.
                    clip = AudioClip.Create(Name, Samples.Length / Channels, Channels, Frequency, false);
                    clip.SetData(Samples, 0);
                    kept.Add(clip);
                    return clip;
                }
            }
        }

        internal static Texture2D LoadPersistentTexture(string path, string name)
        {
            // Find gives null for a missing file, and the caller then gets null.
            string file = JujutsuAssetPaths.Find(path);
            if (file == null) return null;

            // The 2x2 size is only a start, since LoadImage resizes the texture to the image;
            // there are no mipmaps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
            {
                Plugin.Log?.LogWarning($"assets: texture unreadable file={path}");
                // A failed decode destroys the texture, so nothing half made goes into kept.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            kept.Add(texture);
            return texture;
        }

        // "<name>.png" beside the plug-in, else what the caller draws.
        internal static Sprite LoadIcon(string name, Func<Sprite> fallback)
        {
            // ".png" is added only when the name has no extension: "gojo" becomes "gojo.png",
            // while "gojo.jpg" stays as it is.
            Texture2D texture = LoadPersistentTexture(Path.HasExtension(name) ? name : name + ".png", "tex" + name);
            if (!texture) return fallback?.Invoke();

            // The texture is already in kept from LoadPersistentTexture.
            Sprite sprite = PersistentSprite(texture, name);
            Plugin.Log?.LogInfo($"assets: icon from file name={name} size={texture.width}x{texture.height}");
            return sprite;
        }

        // The whole texture as one centred sprite, kept for the process.
        internal static Sprite PersistentSprite(Texture2D texture, string name)
        {
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), PixelsPerUnit);
            sprite.name = "sprite" + name;
            PreparePersistentSprite(sprite);
            return sprite;
        }

        internal static void PreparePersistentSprite(Sprite sprite)
        {
            // The Contains checks make repeat calls do nothing, so kept never holds duplicates; a
            // sprite made elsewhere also has its texture kept.
            if (!sprite || kept.Contains(sprite)) return;
            kept.Add(sprite);
            if (sprite.texture && !kept.Contains(sprite.texture)) kept.Add(sprite.texture);
        }

        // maxSeconds > 0 decodes only the start of a long file (a theme); 0 decodes it whole.
        internal static DecodedAttackSound LoadSound(string file, float volume, string speaker, float maxSeconds)
        {
            string path = JujutsuAssetPaths.Find(file);
            if (path == null)
            {
                Plugin.Log?.LogInfo($"assets: sound absent file={file} speaker={speaker}");
                return null;
            }

            try
            {
                // Only ".mp3" goes to NLayer; every other extension is read as WAV, and a file
                // that is not RIFF throws and ends in the catch below.
                DecodedAttackSound sound = Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                    ? ReadMp3(path, maxSeconds)
                    : ReadWav(File.ReadAllBytes(path), maxSeconds);
                // The name comes from the requested file without its extension and later names the
                // clip and the "voice " object.
                sound.Name = Path.GetFileNameWithoutExtension(file);
                sound.Volume = volume;
                // For example, 88200 stereo samples at 44100 Hz give 1 second. A zero rate gives 0
                // and avoids dividing by zero.
                sound.Duration = sound.Frequency > 0 ? (float)(sound.Samples.Length / sound.Channels) / sound.Frequency : 0f;
                Plugin.Log?.LogInfo($"assets: sound loaded file={file} speaker={speaker} seconds={sound.Duration:0.##} " +
                    $"channels={sound.Channels} rate={sound.Frequency}");
                return sound;
            }
            catch (Exception ex)
            {
                // Any decode error is logged and returns null, so callers treat it like a missing
                // file.
                Plugin.Log?.LogWarning($"assets: sound unreadable file={file} ex={ex.Message}");
                return null;
            }
        }

        internal static DecodedAttackSound PickVoice(DecodedAttackSound[] lines)
        {
            if (lines == null) return null;
            // Null entries are skipped so a missing file is never picked; Random.Range with ints
            // excludes its upper bound.
            var loaded = new List<DecodedAttackSound>(lines.Length);
            foreach (DecodedAttackSound line in lines)
                if (line != null) loaded.Add(line);
            return loaded.Count == 0 ? null : loaded[UnityEngine.Random.Range(0, loaded.Count)];
        }

        // waitForSpeaker: say nothing while the speaker is still talking (chatter). loop: repeat until cut.
        // cutSpeaker true: stop the speaker's current line first (a line that must be heard).
        internal static void PlayAttackSound(DecodedAttackSound sound, Vector3 position, float volume, float delay,
            string speaker, bool waitForSpeaker, bool loop, bool? cutSpeaker)
        {
            if (sound == null) return;
            // Only a live earlier object counts, because a destroyed one tests false, so a line
            // that has ended no longer blocks.
            if (speaker != null && speaking.TryGetValue(speaker, out GameObject current) && current)
            {
                // A null or false cutSpeaker both fall through to the waitForSpeaker check; when
                // neither is set, the new line plays over the old one.
                if (cutSpeaker == true) UnityEngine.Object.Destroy(current);
                else if (waitForSpeaker) return;
            }

            GameObject played = PlayClip(sound.Clip, "voice " + sound.Name, position, sound.Volume * volume, 1f, delay, loop);
            // The new object replaces the entry. Stale entries stay in the map, but the liveness
            // test above ignores them.
            if (speaker != null && played) speaking[speaker] = played;
        }

        // One sound at a point: an object carrying the source, gone once the clip has played.
        internal static GameObject PlayClip(AudioClip clip, string name, Vector3 position, float volume, float pitch,
            float delay, bool loop)
        {
            if (!clip) return null;
            var played = new GameObject(name);
            played.transform.position = position;
            var source = played.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = Mathf.Clamp01(volume);
            source.pitch = pitch;
            source.loop = loop;
            // Fully 3D, so the volume falls off between MinDistance and MaxDistance.
            source.spatialBlend = 1f;
            source.minDistance = MinDistance;
            source.maxDistance = MaxDistance;

            // With a delay, DelayedStart starts the source instead of this call.
            if (delay > 0f) played.AddComponent<DelayedStart>().Remaining = delay;
            else source.Play();
            // The lifetime covers the delay plus the clip length at this pitch: a 2 s clip at
            // pitch 1 with a 0.5 s delay is destroyed after 2.6 s. Looping objects remain until
            // destroyed elsewhere, for example when a later line cuts this speaker.
            if (!loop) UnityEngine.Object.Destroy(played, delay + clip.length / Mathf.Max(0.01f, pitch) + Tail);
            return played;
        }

        private sealed class DelayedStart : MonoBehaviour
        {
            internal float Remaining;

            private void Update()
            {
                // Counts down by frame time and removes itself after starting, so Play runs only
                // once.
                Remaining -= Time.deltaTime;
                if (Remaining > 0f) return;
                GetComponent<AudioSource>().Play();
                Destroy(this);
            }
        }

        private static DecodedAttackSound ReadMp3(string path, float maxSeconds)
        {
            using (var mpeg = new NLayer.MpegFile(path))
            {
                int channels = mpeg.Channels;
                int frequency = mpeg.SampleRate;
                // The limit counts interleaved samples: 30 s at 44100 Hz stereo gives 2,646,000.
                // It is long.MaxValue when maxSeconds is 0.
                long limit = maxSeconds > 0f ? (long)(maxSeconds * frequency) * channels : long.MaxValue;
                var samples = new List<float>();
                var buffer = new float[ReadChunk * channels];
                int read;
                // Stops at the end of the stream or at the limit, and the last chunk is trimmed to
                // what remains under the limit.
                while (samples.Count < limit && (read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    samples.AddRange(new ArraySegment<float>(buffer, 0, (int)Math.Min(read, limit - samples.Count)));
                return new DecodedAttackSound { Channels = channels, Frequency = frequency, Samples = samples.ToArray() };
            }
        }

        // RIFF/WAVE: integer PCM of 8, 16, 24 or 32 bits, or 32-bit float.
        private static DecodedAttackSound ReadWav(byte[] bytes, float maxSeconds)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                if (Tag(reader) != "RIFF") throw new InvalidDataException("not a RIFF file");
                // The RIFF size is skipped, and the chunk walk below relies on the real stream
                // length.
                reader.ReadInt32();
                if (Tag(reader) != "WAVE") throw new InvalidDataException("not a WAVE file");

                int format = 0, channels = 0, frequency = 0, bits = 0;
                byte[] data = null;
                Stream stream = reader.BaseStream;
                // Each chunk header is a 4-byte id plus a 32-bit size, so fewer than 8 bytes left
                // ends the walk.
                while (stream.Length - stream.Position >= 8)
                {
                    string id = Tag(reader);
                    int size = reader.ReadInt32();
                    // Chunks are padded to an even length: a 13-byte chunk has its next one 14
                    // bytes later.
                    long next = stream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        frequency = reader.ReadInt32();
                        // The byte rate and block align are skipped, since both follow from the
                        // other fields.
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bits = reader.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        // Clamped to the bytes that remain, so a truncated file still yields what
                        // it holds.
                        data = reader.ReadBytes((int)Math.Min(size, stream.Length - stream.Position));
                    }
                    // Seeks to the next chunk whatever was read, so any extra bytes in fmt are
                    // ignored.
                    stream.Position = Math.Min(next, stream.Length);
                }

                if (data == null || channels <= 0 || frequency <= 0) throw new InvalidDataException("no fmt or data chunk");
                // WAVE format tag 3 is IEEE float and tag 1 is integer PCM.
                bool floats = format == 3 && bits == 32;
                if (!floats && (format != 1 || bits % 8 != 0 || bits < 8 || bits > 32))
                    throw new NotSupportedException($"wav format={format} bits={bits}");

                int width = bits / 8;
                // The count is in samples: 1000 bytes of 16-bit data give 500.
                long count = data.Length / width;
                if (maxSeconds > 0f) count = Math.Min(count, (long)(maxSeconds * frequency) * channels);
                // Trimmed to whole frames so every channel gets the same number of samples.
                count -= count % channels;
                var samples = new float[count];
                for (int i = 0; i < count; i++) samples[i] = floats ? BitConverter.ToSingle(data, i * 4) : Pcm(data, i * width, width);
                return new DecodedAttackSound { Channels = channels, Frequency = frequency, Samples = samples };
            }
        }

        // Little-endian, signed except 8-bit, scaled to -1..1.
        private static float Pcm(byte[] data, int at, int width)
        {
            // 8-bit data is unsigned and centred on 128: a byte of 0 gives -1 and 255 gives about
            // 0.992.
            if (width == 1) return (data[at] - 128) / 128f;
            int value = 0;
            // The sample's top byte is placed at bits 24 to 31, so the int carries its sign;
            // dividing by 2^31 scales it to -1..1 at any width.
            for (int b = 0; b < width; b++) value |= data[at + b] << (8 * b + 32 - 8 * width);
            return value / 2147483648f;
        }

        private static string Tag(BinaryReader reader)
        {
            // Reads four bytes as ASCII, a chunk id such as "fmt ".
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
