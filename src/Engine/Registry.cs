/*
 * Keeps skills in a dictionary keyed by Id and reflexes in a list, both static and shared by every
 * caller. Registering an Id again replaces the earlier entry, and Unregister drops both the skill
 * and any reflex with that Id. FromLine and PreviewLine both go through ArgsFromLine, which parses
 * the line, finds the named skill and checks the arguments against its info. A line is therefore
 * refused the same way whether it is run or only previewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoVerk.Engine
{
    /// <summary>Every skill the mod knows, for /autoverk, the panel and the HUD.</summary>
    public static class Registry
    {
        private static readonly Dictionary<string, SkillInfo> ById = new Dictionary<string, SkillInfo>();
        private static readonly List<Reflex> ReflexList = new List<Reflex>();

        /// <summary>A skill that is not here cannot be run.</summary>
        public static void Register(SkillInfo info)
        {
            if (string.IsNullOrEmpty(info.Id) || info.Create == null)
                throw new ArgumentException("a skill needs an Id and Create");
            // Assigning through the indexer means a second Register with the same Id overwrites
            // the first rather than throwing.
            ById[info.Id] = info;
        }

        public static void Register(Reflex reflex)
        {
            // Removing by Id first keeps at most one reflex per Id; the replacement moves to the
            // end of the list.
            ReflexList.RemoveAll(r => r.Id == reflex.Id);
            ReflexList.Add(reflex);
        }

        public static void Unregister(string id)
        {
            ById.Remove(id);
            ReflexList.RemoveAll(r => r.Id == id);
        }

        public static SkillInfo Find(string id)
            => id != null && ById.TryGetValue(id, out var info) ? info : null;

        public static IEnumerable<SkillInfo> Skills => AllSkills.Where(s => !s.ForDevelopers);
        public static IEnumerable<SkillInfo> AllSkills => ById.Values.OrderBy(s => s.Id);
        public static IReadOnlyList<Reflex> Reflexes => ReflexList;
        /// <summary>
        /// ToList takes a snapshot, so callers can keep iterating while Register or Unregister
        /// changes the list.
        /// </summary>
        public static IEnumerable<Reflex> EnabledReflexes => ReflexList.Where(r => r.Enabled).ToList();

        /// <summary>Builds a skill from a parsed line, or says why it cannot.</summary>
        public static Skill FromLine(string line, out string error)
        {
            var args = ArgsFromLine(line, out var info, out error);
            if (args == null) return null;
            var skill = info.Create(args);
            // Create may return null; then nothing is tagged with Info and null is passed back.
            if (skill != null) skill.Info = info;
            return skill;
        }

        /// <summary>The panel's live reading of a line while it is being typed.</summary>
        public static string PreviewLine(string line)
        {
            var args = ArgsFromLine(line, out var info, out var error);
            if (args == null) return error;
            return info.Preview != null ? info.Preview(args) : info.Id + " has no preview";
        }

        private static Args ArgsFromLine(string line, out SkillInfo info, out string error)
        {
            info = null;
            var name = Args.ParseLine(line, out var given, out error);
            if (name == null) return null;
            info = Find(name);
            if (info == null)
            {
                error = "no skill '" + name + "'; 'autoverk skills' lists them";
                return null;
            }
            // A null from Args.Check means the arguments were rejected, with its error passed out
            // unchanged.
            return Args.Check(info, given, out error);
        }
    }
}
