// Stand-in for the engine's Time, Input, KeyCode, Debug, Screen and Camera (not the real engine).
// Time and Input hold state that the host sets: Time.Advance steps a frame, Input.PressKey presses
// a key for the coming frame, Input.EndFrame ends the frame's key presses and scroll.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime;
        public static int frameCount;

        /// <summary>Host entry point: one frame passes, taking deltaSeconds.</summary>
        public static void Advance(float deltaSeconds)
        {
            frameCount++;
            unscaledTime += deltaSeconds;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        /// <summary>Host entry point: the key goes down in the coming frame (GetKeyDown is true
        /// until EndFrame).</summary>
        public static void PressKey(KeyCode key)
        {
            down.Add(key);
        }

        /// <summary>Host entry point, after a frame's updates: ends the frame's key presses and
        /// resets the scroll delta.</summary>
        public static void EndFrame()
        {
            down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Info   :   Unity Log] " + message);
            Application.Raise(message + "", "", LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning:   Unity Log] " + message);
            Application.Raise(message + "", "", LogType.Warning);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error  :   Unity Log] " + message);
            Application.Raise(message + "", "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Error  :   Unity Log] " + exception);
            Application.Raise(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    /// <summary>The log event the host listens to, e.g. to see that a plugin's Awake threw.</summary>
    public static class Application
    {
        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Screen
    {
        public static int height = 1080;
    }

    public class Camera : Behaviour
    {
    }
}
