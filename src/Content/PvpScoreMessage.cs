using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Photon.Realtime;
using VoidManager.ModMessages;

namespace VoidGuns.Content
{
    // The match's bookkeeping, reported to the host and copied back to everyone.
    //   client → host : a hit ("victim was shot"), a death
    //   client → all  : a post-spawn grace period
    //   host → all    : the scores, the feed lines, when the match is over
    public class PvpScoreMessage : ModMessage
    {
        /// <summary>
        /// Always reliable, and addressed to the master client alone.
        /// </summary>
        private static void ToHost(object[] args)
        {
            Send("VoidGuns", GetIdentifier(typeof(PvpScoreMessage)),
                PhotonNetwork.MasterClient, args, true);
        }

        private static void ToOthers(object[] args, bool reliable = true)
        {
            // Nothing is sent outside a room.
            if (!PhotonNetwork.InRoom) return;
            Send("VoidGuns", GetIdentifier(typeof(PvpScoreMessage)), ReceiverGroup.Others, args, reliable);
        }

        // A shot reached another human. share is the fraction of their health it
        // takes; the host applies it.
        internal static void Hit(int victim, float share, Vector3 point)
        {
            // The point goes as three floats at indexes 3 to 5, the layout Handle checks.
            ToHost(new object[] { 0, victim, share, point.x, point.y, point.z });
        }

        internal static void Died() => ToHost(new object[] { 1 });

        // A freshly respawned player's post-spawn grace period.
        internal static void Protected(float seconds)
        {
            // Every receiver records it under the sender's actor. HostHit on the host is what
            // reads it.
            ToOthers(new object[] { 2, seconds }, true);
        }

        internal static void Scores(Dictionary<int, PvpScore.Score> scores, double endsAt, bool ended)
        {
            // Layout: type, ended, endsAt, then four ints per actor: actor, kills, deaths, damage.
            var list = new List<object> { 3, ended, endsAt };
            foreach (var kv in scores)
            {
                list.Add(kv.Key); list.Add(kv.Value.Kills);
                list.Add(kv.Value.Deaths); list.Add(kv.Value.Damage);
            }
            // Periodic updates are unreliable because the next one supersedes them. The final
            // table, sent with ended set, is reliable.
            ToOthers(list.ToArray(), ended);
        }

        internal static void Feed(string text) => ToOthers(new object[] { 4, text }, true);
        internal static void End() => ToOthers(new object[] { 5 }, true);

        public override void Handle(object[] a, Player sender)
        {
            // The first element is the type code. Anything malformed or without a sender is
            // dropped.
            if (a == null || a.Length < 1 || !(a[0] is int type) || sender == null) return;
            bool fromHost = sender.IsMasterClient;
            switch (type)
            {
                case 0:  // the shooter's client says who it hit
                    // The attacker is the sender's actor, never a value from the payload, and only
                    // the host applies hits.
                    if (PhotonNetwork.IsMasterClient && a.Length >= 6
                        && a[1] is int victim && a[2] is float share
                        && a[3] is float px && a[4] is float py && a[5] is float pz)
                        PvpScore.HostHit(sender.ActorNumber, victim, share, new Vector3(px, py, pz));
                    break;
                case 1:  // somebody's client says they died
                    if (PhotonNetwork.IsMasterClient) PvpScore.HostDied(sender.ActorNumber);
                    break;
                case 2:  // the sender's post-spawn grace period just started
                    if (a.Length >= 2 && a[1] is float graceSeconds)
                        PvpScore.HostProtected(sender.ActorNumber, graceSeconds);
                    break;
                case 3:  // the host's scoreboard
                    if (fromHost && a.Length >= 3 && a[1] is bool ended && a[2] is double endsAt)
                    {
                        var scores = new Dictionary<int, PvpScore.Score>();
                        // Only whole groups of four are read. A trailing partial group, or an
                        // entry of the wrong types, is skipped.
                        for (int i = 3; i + 3 < a.Length; i += 4)
                        {
                            if (a[i] is int actor && a[i + 1] is int kills
                                && a[i + 2] is int deaths && a[i + 3] is int dmg)
                                scores[actor] = new PvpScore.Score { Kills = kills, Deaths = deaths, Damage = dmg };
                        }
                        PvpScore.Receive(scores, endsAt, ended);
                    }
                    break;
                case 4:  // the host's feed
                    if (fromHost && a.Length >= 2 && a[1] is string text) PvpScore.AddFeed(text);
                    break;
                case 5:  // the host ended the match: put this client on the end screen
                    if (fromHost)
                        PvpScore.Receive(new Dictionary<int, PvpScore.Score>(PvpScore.Scores), PvpScore.EndsAt, true);
                    break;
            }
        }
    }
}
