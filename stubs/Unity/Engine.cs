// Stand-in for the Unity engine's player loop: the host runs frames through it. A frame moves the
// clocks and the playing audio on, calls Start once and then Update on every active behaviour, then
// OnGUI once per queued key press and once to repaint, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<KeyCode> PendingKeys = new List<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // The key reaches OnGUI as a KeyDown event in the next frame.
        public static void PressKey(KeyCode key)
        {
            PendingKeys.Add(key);
        }

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (AudioSource source in Object.Live.OfType<AudioSource>().ToArray())
            {
                source.Advance(deltaTime);
            }

            GUI.DrawnLabels.Clear();
            foreach (MonoBehaviour behaviour in Active())
            {
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in Active())
            {
                Call(behaviour, "Update");
            }

            foreach (KeyCode key in PendingKeys)
            {
                Event.current = new Event { type = EventType.KeyDown, keyCode = key };
                CallOnGui();
            }
            PendingKeys.Clear();
            Event.current = new Event { type = EventType.Repaint };
            CallOnGui();
        }

        private static void CallOnGui()
        {
            foreach (MonoBehaviour behaviour in Active())
            {
                Call(behaviour, "OnGUI");
            }
        }

        private static MonoBehaviour[] Active()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToArray();
        }

        // Calls a message method by name, when the behaviour has one; an exception is logged and the
        // frame goes on, as in the engine.
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null || behaviour == null)
            {
                return;
            }

            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :     Unity] " + message + " of " + type.Name + ": " + ex.InnerException);
            }
        }
    }
}
