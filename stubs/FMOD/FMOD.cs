/*
 * Imitates FMOD's core and Studio APIs without producing any sound. createSound registers a file's
 * name under a handle taken from the shared counter Audio.NextHandle. playSound and
 * EventInstance.start mark a handle live in Audio.Live and append "sound " or "event " plus the
 * name to Audio.Played. RuntimeManager looks up Studio events by path or GUID in the banks that
 * LoadBank adds, and throws EventNotFoundException when none matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

// Stand-in for FMOD (the game's audio engine, a device): sounds load from files and play on
// channels, Studio events come from the banks the game registers; nothing is heard. What plays is
// recorded for the host to read.
namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_INVALID_HANDLE, ERR_EVENT_NOTFOUND, ERR_INVALID_PARAM }

    [Flags]
    public enum MODE : uint { DEFAULT = 0, LOOP_OFF = 1, LOOP_NORMAL = 2, _2D = 8, _3D = 16, CREATESAMPLE = 256 }

    public enum TIMEUNIT { MS = 1, PCM = 2 }

    public struct GUID : IEquatable<GUID>
    {
        public int Data1, Data2, Data3, Data4;
        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
        public bool Equals(GUID o) => Data1 == o.Data1 && Data2 == o.Data2 && Data3 == o.Data3 && Data4 == o.Data4;
        public override bool Equals(object obj) => obj is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public override string ToString() => $"{{{Data1:x8}-{Data2:x8}-{Data3:x8}-{Data4:x8}}}";
    }

    public struct ATTRIBUTES_3D
    {
        public Vector3 position;
    }

    /// <summary>The audio device's record: what was played, for the host.</summary>
    public static class Audio
    {
        public static readonly List<string> Played = new List<string>();
        internal static int NextHandle = 1;
        internal static readonly Dictionary<int, string> Sounds = new Dictionary<int, string>();
        internal static readonly Dictionary<int, float> Volumes = new Dictionary<int, float>();
        internal static readonly HashSet<int> Live = new HashSet<int>();
    }

    public struct Sound
    {
        internal int handle;
        public bool hasHandle() => handle != 0;
        public RESULT release() { Audio.Sounds.Remove(handle); handle = 0; return RESULT.OK; }
    }

    public struct Channel
    {
        internal int handle;
        public bool hasHandle() => handle != 0 && Audio.Live.Contains(handle);
        public RESULT setVolume(float volume) { if (!hasHandle()) return RESULT.ERR_INVALID_HANDLE; Audio.Volumes[handle] = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume) { volume = hasHandle() && Audio.Volumes.TryGetValue(handle, out float v) ? v : 0f; return hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        /// <summary>
        /// In this stub, setPitch, setPaused, setPosition and set3DAttributes only check that the
        /// channel is live and ignore their arguments, while FMOD applies them; of these channel
        /// settings, only setVolume stores its value.
        /// </summary>
        public RESULT setPitch(float pitch) => hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT setPaused(bool paused) => hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT setPosition(uint position, TIMEUNIT unit) => hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT set3DAttributes(ref Vector3 pos, ref Vector3 vel) => hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT stop() { Audio.Live.Remove(handle); return RESULT.OK; }
    }

    public struct ChannelGroup
    {
        internal int handle;
        public bool hasHandle() => handle != 0;
        public RESULT setPitch(float pitch) => RESULT.OK;
    }

    /// <summary>The core audio system: sounds from files.</summary>
    public struct System
    {
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            if (!File.Exists(name)) return RESULT.ERR_FILE_NOTFOUND;
            sound.handle = Audio.NextHandle++;
            Audio.Sounds[sound.handle] = Path.GetFileNameWithoutExtension(name);
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup { handle = -1 };
            return RESULT.OK;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (!Audio.Sounds.TryGetValue(sound.handle, out string name)) return RESULT.ERR_INVALID_HANDLE;
            channel.handle = Audio.NextHandle++;
            Audio.Live.Add(channel.handle);
            Audio.Played.Add("sound " + name);
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    /// <summary>An event as the banks describe it.</summary>
    public struct EventDescription
    {
        internal string path;
        internal bool oneShot;
        internal GUID id;

        public bool isValid() => path != null;
        public RESULT getPath(out string path) { path = this.path; return this.path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getID(out GUID id) { id = this.id; return path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT isOneshot(out bool oneshot) { oneshot = oneShot; return path != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT createInstance(out EventInstance instance)
        {
            instance = default;
            if (path == null) return RESULT.ERR_INVALID_HANDLE;
            instance.handle = Audio.NextHandle++;
            instance.path = path;
            return RESULT.OK;
        }
    }

    /// <summary>A playing (or ready) event.</summary>
    public struct EventInstance
    {
        internal int handle;
        internal string path;

        public bool isValid() => handle != 0;
        public RESULT start() { if (handle == 0) return RESULT.ERR_INVALID_HANDLE; Audio.Live.Add(handle); Audio.Played.Add("event " + path); return RESULT.OK; }
        public RESULT stop(STOP_MODE mode) { Audio.Live.Remove(handle); return RESULT.OK; }
        /// <summary>
        /// In this stub, release frees nothing and the handle stays valid, while in FMOD a released
        /// instance is destroyed once it stops.
        /// </summary>
        public RESULT release() => RESULT.OK;
        public void clearHandle() => handle = 0;
        /// <summary>
        /// In this stub, setVolume, setPitch, setParameterByName and set3DAttributes only check the
        /// handle, and getPitch always gives 1 for both pitches, while FMOD stores and applies
        /// these values.
        /// </summary>
        public RESULT setVolume(float volume) => handle != 0 ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT setPitch(float pitch) => handle != 0 ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT getPitch(out float pitch, out float finalpitch) { pitch = finalpitch = 1f; return handle != 0 ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) => handle != 0 ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => handle != 0 ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT getChannelGroup(out ChannelGroup group) { group = new ChannelGroup { handle = handle }; return handle != 0 && Audio.Live.Contains(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    /// <summary>A bank of events.</summary>
    public struct Bank
    {
        internal EventDescription[] events;
        public RESULT getEventList(out EventDescription[] array) { array = events ?? new EventDescription[0]; return RESULT.OK; }
    }

    /// <summary>The Studio system: the loaded banks.</summary>
    public struct System
    {
        internal static readonly List<Bank> Banks = new List<Bank>();

        public RESULT getBankList(out Bank[] array) { array = Banks.ToArray(); return RESULT.OK; }

        /// <summary>Loads a bank of event paths; names ending in "(one-shot)" are one-shots.</summary>
        public static void LoadBank(IEnumerable<string> paths)
        {
            var events = paths.Select(p =>
            {
                bool shot = p.EndsWith(" (one-shot)");
                string path = shot ? p.Substring(0, p.Length - 11) : p;
                int h = path.GetHashCode();
                return new EventDescription { path = path, oneShot = shot, id = new GUID { Data1 = h, Data2 = path.Length, Data3 = 1, Data4 = 2 } };
            }).ToArray();
            Banks.Add(new Bank { events = events });
        }

        internal static EventDescription Find(Func<EventDescription, bool> match)
            => Banks.SelectMany(b => b.events).FirstOrDefault(match);
    }
}

namespace FMODUnity
{
    using FMOD.Studio;

    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public bool IsNull => Guid.IsNull;
        public override string ToString() => Guid.ToString();
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(string path) : base("FMOD Studio event not found '" + path + "'") { }
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// Both systems are default values in this stub, and any instance serves because their
        /// methods read static state; FMODUnity returns its initialised systems.
        /// </summary>
        public static FMOD.Studio.System StudioSystem => default;
        public static FMOD.System CoreSystem => default;

        public static EventDescription GetEventDescription(string path)
        {
            EventDescription d = FMOD.Studio.System.Find(e => e.path == path);
            if (!d.isValid()) throw new EventNotFoundException(path);
            return d;
        }

        public static EventDescription GetEventDescription(EventReference eventReference)
        {
            EventDescription d = FMOD.Studio.System.Find(e => e.id.Equals(eventReference.Guid));
            if (!d.isValid()) throw new EventNotFoundException(eventReference.ToString());
            return d;
        }

        public static EventReference PathToEventReference(string path) => new EventReference { Guid = GetEventDescription(path).id };

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            GetEventDescription(eventReference).createInstance(out EventInstance instance);
            return instance;
        }

        public static EventInstance CreateInstance(string path) => CreateInstance(PathToEventReference(path));

        /// <summary>
        /// The body is empty, so the instance does not follow the transform, while FMODUnity keeps
        /// the instance's 3D position updated from it.
        /// </summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, bool nonRigidbodyVelocity = false) { }
    }

    public static class RuntimeUtils
    {
        public static FMOD.ATTRIBUTES_3D To3DAttributes(Vector3 pos) => new FMOD.ATTRIBUTES_3D { position = pos };
    }

    /// <summary>A component that plays an event.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
    }
}
