// The host's commands (host actions only, stand-in for a player at the game): run frames, show a
// catalog entry, quit. One a line; Command returns false on quit.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GameHost
{
    public sealed partial class Host
    {
        /// <summary>Runs one command line: the word names a method Cmd_word(string[] words) of the
        /// host (each part of the host adds its own in its file). False on quit.</summary>
        public bool Command(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words[0] == "quit")
                return false;
            MethodInfo command = typeof(Host).GetMethod("Cmd_" + words[0], BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (command == null)
            {
                Out.WriteLine("unknown command " + words[0]);
                return true;
            }
            try
            {
                command.Invoke(this, new object[] { words });
            }
            catch (TargetInvocationException e)
            {
                Out.WriteLine("command failed: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
            return true;
        }

        void Cmd_frames(string[] words) => Frames(int.Parse(words[1]));

        void Cmd_show(string[] words) => Show(words[1], int.Parse(words[2]));

        /// <summary>Runs frames: the engine's Update and LateUpdate on every active behaviour.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.Advance(1f / 60f);
                MonoBehaviour.RunFrame();
                Input.EndFrame();
            }
            Out.WriteLine("frame " + Time.frameCount);
        }

        /// <summary>Prints a catalog entry's public fields and properties as they stand.</summary>
        public void Show(string kind, int id)
        {
            Proto proto = kind switch
            {
                "item" => LDB.items.Select(id),
                "recipe" => LDB.recipes.Select(id),
                "tech" => LDB.techs.Select(id),
                "vein" => LDB.veins.Select(id),
                "model" => LDB.models.Select(id),
                _ => throw new ArgumentException("show item|recipe|tech|vein|model ID")
            };
            if (proto == null)
            {
                Out.WriteLine(kind + " " + id + ": none");
                return;
            }
            Out.WriteLine(kind + " " + id + ":");
            foreach (MemberInfo m in proto.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                         .Where(m => m is FieldInfo || m is PropertyInfo p && p.GetIndexParameters().Length == 0).OrderBy(m => m.Name))
            {
                object value;
                try { value = m is FieldInfo f ? f.GetValue(proto) : ((PropertyInfo)m).GetValue(proto); }
                catch (TargetInvocationException) { continue; }
                Out.WriteLine("  " + m.Name + " = " + Shown(value));
            }
        }

        // A linked proto shows as its ID, an item count as ID×count, a list as its entries.
        static object Shown(object value) => value switch
        {
            Proto p => p.ID,
            IDCNT c => c.id + "×" + c.count,
            System.Collections.IEnumerable list when !(value is string) => "[" + string.Join(",", list.Cast<object>().Select(Shown)) + "]",
            _ => value
        };
    }
}
