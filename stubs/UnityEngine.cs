// Stands in for Unity's engine (UnityEngine and UnityEngine.Networking), which no registry serves:
// only the members the plugin calls, plus RunFrame, where the host plays Unity's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private class Routine
        {
            public IEnumerator body;
            public DateTime resume;
        }

        private readonly List<Routine> m_routines = new List<Routine>();

        /// <summary>Runs the routine up to its first yield at once, as Unity does.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var started = new Routine { body = routine };
            if (Step(started))
            {
                m_routines.Add(started);
            }
        }

        /// <summary>Calls the named message method, public or not, if the behaviour has one.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        /// <summary>One frame: Update, then every coroutine whose wait is over moves to its next yield.</summary>
        public void RunFrame()
        {
            SendMessage("Update");
            foreach (Routine routine in m_routines.ToArray())
            {
                if (!Step(routine))
                {
                    m_routines.Remove(routine);
                }
            }
        }

        // A null yield or a finished operation waits one frame; WaitForSeconds waits real time.
        private static bool Step(Routine routine)
        {
            if (DateTime.UtcNow < routine.resume)
            {
                return true;
            }
            if (!routine.body.MoveNext())
            {
                return false;
            }
            if (routine.body.Current is WaitForSeconds wait)
            {
                routine.resume = DateTime.UtcNow.AddSeconds(wait.seconds);
            }
            return true;
        }
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>Unity's log, written to standard output with its level in brackets.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info] {message}");

        public static void LogWarning(object message) => Console.WriteLine($"[Warning] {message}");

        public static void LogError(object message) => Console.WriteLine($"[Error] {message}");
    }

    public static class Application
    {
        /// <summary>Raised by Quit; the host ends its run on it.</summary>
        public static event Action quitting;

        public static void Quit()
        {
            Console.WriteLine("Application.Quit");
            quitting?.Invoke();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public static Vector3 zero => new Vector3();

        public override string ToString() => $"({x}, {y}, {z})";
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Never connects out: every request ends at once as a ConnectionError.</summary>
    public class UnityWebRequest
    {
        public enum Result
        {
            ConnectionError,
            ProtocolError
        }

        public Result result { get; private set; }

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string url) => new UnityWebRequest();

        public void SetRequestHeader(string name, string value)
        {
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host (the stand-in never connects out)";
            return new UnityWebRequestAsyncOperation();
        }
    }

    public class UnityWebRequestAsyncOperation
    {
    }

    public class DownloadHandler
    {
        public byte[] data;
    }
}
