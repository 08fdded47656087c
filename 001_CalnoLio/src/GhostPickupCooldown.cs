/*
 * Tracks a pickup cooldown for each actor id by storing the absolute time at which that actor
 * becomes ready again, and turns the table into an epoch-tagged string and back. RecordSuccess
 * starts a 180-second wait only when none is running, and Remaining reports the time left. Decode
 * rebuilds the table only when the epoch matches and every row passes its checks; otherwise it
 * returns an empty cooldown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalnoLio
{
    internal sealed class GhostPickupCooldown
    {
        internal const double Seconds=180;
        readonly Dictionary<int,double> readyAt=new Dictionary<int,double>();

        internal double Remaining(int actor,double now)
        {
            // Unknown actors and ready times already passed both give 0; for example, ready 250
            // gives 150 at now 100 and gives 0 at now 300.
            double ready;return readyAt.TryGetValue(actor,out ready)?Math.Max(0,ready-now):0;
        }

        internal bool RecordSuccess(int actor,double now)
        {
            if(actor<=0||double.IsNaN(now)||double.IsInfinity(now)||Remaining(actor,now)>0)return false;
            readyAt[actor]=now+Seconds;return true;
        }

        internal void Clear(){readyAt.Clear();}

        internal string Encode(int epoch)
        {
            // The form is epoch|actor,ready;actor,ready with rows sorted by actor, and the "R"
            // format round-trips each double exactly, for example 7|3,280;5,412.5.
            return epoch.ToString(CultureInfo.InvariantCulture)+"|"+string.Join(";",
                readyAt.OrderBy(p=>p.Key).Select(p=>p.Key+","+
                p.Value.ToString("R",CultureInfo.InvariantCulture)).ToArray());
        }

        internal static GhostPickupCooldown Decode(string wire,int epoch)
        {
            var result=new GhostPickupCooldown();
            if(wire==null)return result;
            var p=wire.Split('|');int e;
            if(p.Length!=2||!int.TryParse(p[0],NumberStyles.None,
                CultureInfo.InvariantCulture,out e)||e!=epoch)return result;
            if(p[1]=="")return result;
            var rows=p[1].Split(';');
            if(rows.Length>16)return result;
            foreach(var row in rows)
            {
                var q=row.Split(',');int actor;double ready;
                // Any bad row, including a repeated actor, discards the whole table rather than
                // keeping the rows already read.
                if(q.Length!=2||!int.TryParse(q[0],NumberStyles.None,
                    CultureInfo.InvariantCulture,out actor)||actor<=0||
                    !double.TryParse(q[1],NumberStyles.Float,CultureInfo.InvariantCulture,
                    out ready)||ready<0||double.IsNaN(ready)||double.IsInfinity(ready)||
                    result.readyAt.ContainsKey(actor))return new GhostPickupCooldown();
                result.readyAt.Add(actor,ready);
            }
            return result;
        }
    }
}
