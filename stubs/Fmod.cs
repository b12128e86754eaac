/*
 * Stand-in for FMOD's core and studio APIs and FMOD for Unity: sounds are read from their files
 * (a WAV header gives the length), played sounds and one-shot events are printed, and the
 * studio's buses get their channel group once locked and flushed, as FMOD does.
 */
using StandIn;
using UnityEngine;

namespace Il2CppFMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT, ERR_INVALID_HANDLE, ERR_STUDIO_NOT_LOADED }
    [Flags] public enum MODE : uint { DEFAULT = 0 }
    public enum TIMEUNIT : uint { MS = 1, PCM = 2 }

    public struct Sound
    {
        internal string Path;
        internal uint Milliseconds;

        public RESULT getLength(out uint length, TIMEUNIT unit)
        {
            // This stub always gives milliseconds and ignores the unit, whereas FMOD gives the
            // length in the unit asked, such as samples for PCM.
            length = Milliseconds;
            return Path == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }

    public struct Channel { }

    public struct ChannelGroup
    {
        internal string Name;
        public bool hasHandle() => Name != null;
    }

    public sealed class System
    {
        public RESULT createSound(string path, MODE mode, ref Sound sound)
        {
            if (!File.Exists(path)) return RESULT.ERR_FILE_NOTFOUND;
            // This stub reads only uncompressed WAV and ignores the mode, whereas FMOD also opens
            // other formats such as MP3 and Ogg Vorbis.
            var data = File.ReadAllBytes(path);
            // RIFF/WAVE: byte rate at 28, then the chunks; the length is the data chunk over the byte rate.
            if (data.Length < 44 || data[0] != 'R' || data[8] != 'W') return RESULT.ERR_FORMAT;
            var byteRate = BitConverter.ToUInt32(data, 28);
            for (var at = 12; at + 8 <= data.Length; at += 8 + (int)BitConverter.ToUInt32(data, at + 4))
                if (data[at] == 'd' && data[at + 1] == 'a' && data[at + 2] == 't' && data[at + 3] == 'a' && byteRate > 0)
                {
                    sound = new Sound { Path = path, Milliseconds = (uint)(1000L * BitConverter.ToUInt32(data, at + 4) / byteRate) };
                    return RESULT.OK;
                }
            return RESULT.ERR_FORMAT;
        }

        public RESULT playSound(Sound sound, ChannelGroup group, bool paused, out Channel channel)
        {
            channel = default;
            if (sound.Path == null) return RESULT.ERR_INVALID_HANDLE;
            var file = global::System.IO.Path.GetFileName(sound.Path);
            // This stub only prints and ignores paused, whereas FMOD plays the sound and returns a
            // live channel.
            Output.Write($"[FMOD] sound {file} ({sound.Milliseconds / 1000f:0.##} s) on {group.Name ?? "no group"}");
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup group)
        {
            group = new ChannelGroup { Name = "master" };
            return RESULT.OK;
        }
    }
}

namespace Il2CppFMOD.Studio
{
    public struct Bus
    {
        internal string Path;

        public RESULT getChannelGroup(ref ChannelGroup group)
        {
            if (Path == null || !Il2CppFMODUnity.RuntimeManager.Groups.Contains(Path)) return RESULT.ERR_STUDIO_NOT_LOADED;
            group = new ChannelGroup { Name = Path };
            return RESULT.OK;
        }

        public RESULT lockChannelGroup()
        {
            if (Path == null) return RESULT.ERR_INVALID_HANDLE;
            Il2CppFMODUnity.RuntimeManager.Locked.Add(Path);
            return RESULT.OK;
        }
    }

    public sealed class System
    {
        /// <summary>Runs the queued commands: a locked bus gets its channel group.</summary>
        public RESULT flushCommands()
        {
            Il2CppFMODUnity.RuntimeManager.Groups.UnionWith(Il2CppFMODUnity.RuntimeManager.Locked);
            return RESULT.OK;
        }
    }
}

namespace Il2CppFMODUnity
{
    public struct EventReference
    {
        public string Path;
        public bool IsNull => string.IsNullOrEmpty(Path);
    }

    public static class RuntimeManager
    {
        /// <summary>The studio's buses, by path.</summary>
        public static readonly HashSet<string> Buses = new() { "bus:/Master", "bus:/Master/Sound", "bus:/Master/Music" };
        internal static readonly HashSet<string> Locked = new(), Groups = new();

        public static Il2CppFMOD.System CoreSystem { get; } = new();
        public static Il2CppFMOD.Studio.System StudioSystem { get; } = new();

        public static Il2CppFMOD.Studio.Bus GetBus(string path) =>
            Buses.Contains(path) ? new Il2CppFMOD.Studio.Bus { Path = path } : throw new ArgumentException($"bus {path} not found");

        /// <summary>
        /// This stub only prints the event, whereas FMOD for Unity plays it.
        /// </summary>
        public static void PlayOneShot(EventReference reference, Vector3 position) =>
            Output.Write($"[FMOD] event {reference.Path} at {position}");
    }
}
