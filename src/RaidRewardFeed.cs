/*
 * Holds at most three timed text messages and drops any whose expiry time has been reached on
 * every read or add, using a time the caller passes in.
 */
using System.Collections.Generic;

namespace Gluttony.Raid
{
    public sealed class RaidRewardFeed
    {
        public const int Capacity = 3; public const float Lifetime = 2f;
        public sealed class Entry { public readonly string Text; public readonly float Expires; public Entry(string text,float expires){Text=text;Expires=expires;} }
        private readonly List<Entry> entries=new List<Entry>();
        private void Prune(float now){entries.RemoveAll(e=>now>=e.Expires);}
        public Entry[] Messages(float now){Prune(now); return entries.ToArray();}
        /// <summary>
        /// Empty or null text is ignored; when the list is full the oldest entry goes, and an add
        /// at now=5 lasts until Messages(7) removes it.
        /// </summary>
        public void Add(string text,float now){Prune(now); if(string.IsNullOrEmpty(text)) return; if(entries.Count==Capacity) entries.RemoveAt(0); entries.Add(new Entry(text,now+Lifetime));}
    }
}
