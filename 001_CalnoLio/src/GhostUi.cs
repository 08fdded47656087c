/*
 * Client-side Ghost mode helpers: throw speed limits, two HUD pieces drawn into GUIManager and
 * AscentUI, the reward-equip decision, a per-ghost streak that limits repeat targets, and the
 * observer round report with its wire form. A GhostRoundReport is built by Start or TryRead,
 * changed through Decide and sent with Encode. GhostObserverHud.Show displays it by calling Clock,
 * Decision, RowLeft and RowRight for its text. Both HUD classes keep Unity objects between calls
 * and release them in Clear.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalnoLio
{
    internal static class GhostThrowRules
    {
        internal const float MaximumSpeed=18f;

        /// <summary>
        /// Full charge is reached after one second held, and negative times clamp to 0.
        /// </summary>
        internal static float Charge(float heldSeconds)
        {
            return Math.Max(0f,Math.Min(1f,heldSeconds));
        }

        internal static float SpeedLimit(bool frisbee)
        {
            return frisbee?26f:MaximumSpeed;
        }

        /// <summary>
        /// Speed ramps linearly up from 8: half a second held gives 8+(18-8)*0.5 = 13, or
        /// 8+(26-8)*0.5 = 17 for a frisbee.
        /// </summary>
        internal static float Speed(float heldSeconds,bool frisbee=false)
        {
            return 8f+(SpeedLimit(frisbee)-8f)*Charge(heldSeconds);
        }

        /// <summary>
        /// Matches the exact name and two spellings of the clone suffix; any other spacing or
        /// casing fails.
        /// </summary>
        internal static bool IsFrisbee(string name)
        {
            return name=="Frisbee"||name=="Frisbee(Clone)"||name=="Frisbee (Clone)";
        }

        internal static bool IsBananaPeel(string name)
        {
            if(name==null)return false;
            // Strips a trailing "(Clone)" (7 characters) and any spaces before it, so both the
            // spaced and unspaced clone names reduce to the base name.
            if(name.EndsWith("(Clone)",StringComparison.Ordinal))name=name.Substring(0,name.Length-7).TrimEnd();
            return name=="Berrynana Peel Blue Variant"||name=="Berrynana Peel Brown Variant"||
                name=="Berrynana Peel Pink Variant"||name=="Berrynana Peel Yellow";
        }

        internal static bool ValidVelocity(float x,float y,float z,bool frisbee=false)
        {
            float limit=SpeedLimit(frisbee);
            // Compares squared length with the squared limit, so no square root is needed; the
            // extra 0.1 allows for rounding, so limit 18 accepts a squared length up to 324.1. NaN
            // or infinite components fail first.
            return Finite(x)&&Finite(y)&&Finite(z)&&x*x+y*y+z*z<=limit*limit+0.1f;
        }

        private static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f);}
    }

    internal sealed class GhostThrowHud
    {
        /// <summary>
        /// Resolved once through AccessTools and invoked by reflection with a single reticle
        /// argument.
        /// </summary>
        static readonly MethodInfo setReticle=AccessTools.Method(typeof(GUIManager),"SetReticle");
        /// <summary>
        /// The GUIManager last drawn into, so Clear can undo the changes made to it even after a
        /// different gui is passed in.
        /// </summary>
        GUIManager owner;

        internal void Show(GUIManager gui,bool scoped,bool canThrow,bool charging,float charge)
        {
            // Switching to a different GUIManager first hides the old one's throw bar and resets
            // its reticle.
            if(owner!=null&&owner!=gui)Clear();
            if(!scoped){Clear();return;}
            if(gui==null)return;
            owner=gui;
            // Charging counts only when throwing is allowed; when throwing is not allowed, null is
            // passed as the reticle.
            charging=canThrow&&charging;
            SetReticle(gui,canThrow?(charging?gui.reticleThrow:gui.reticleDefault):null);
            if(gui.throwGO!=null)gui.throwGO.SetActive(charging);
            if(charging&&gui.throwBar!=null)
            {
                charge=Mathf.Clamp01(charge);
                // The charge maps onto the fill range 0.692–0.808, so charge 0.5 gives 0.75.
                gui.throwBar.fillAmount=Mathf.Lerp(0.692f,0.808f,charge);
                if(gui.throwGradient!=null)gui.throwBar.color=gui.throwGradient.Evaluate(charge);
            }
        }
        static void SetReticle(GUIManager gui,GameObject reticle){setReticle.Invoke(gui,new object[]{reticle});}
        internal void Clear()
        {
            if(owner!=null)
            {
                if(owner.throwGO!=null)owner.throwGO.SetActive(false);
                SetReticle(owner,null);
            }
            // The owner is forgotten even when it was already null, so Clear can be called
            // repeatedly, including from Show when not scoped.
            owner=null;
        }
    }

    internal sealed class GhostObserverHud
    {
        GameObject root;
        RectTransform rect;
        TextMeshProUGUI title,options,clock,decisions;
        string lastContent;

        /// <summary>
        /// Builds the panel lazily under the AscentUI text, rebuilds the strings on every call and
        /// lays them out again only when the combined text has changed; name maps an actor to a
        /// display name and pair maps it to its pair number.
        /// </summary>
        internal void Show(GhostRoundReport report,double now,float offset,Func<int,string> name,
            Func<int,int> pair)
        {
            if(root==null)
            {
                var ui=UnityEngine.Object.FindFirstObjectByType<AscentUI>();
                // Without an AscentUI that has text, nothing is drawn and root stays null, so the
                // next call tries again.
                if(ui==null||ui.text==null)return;
                root=new GameObject("CalnoLioGhostObserver",typeof(RectTransform));
                root.transform.SetParent(ui.text.transform,false);
                rect=root.GetComponent<RectTransform>();
                // The panel's top-right corner sits at the parent's bottom-right, so the panel
                // extends down and to the left, and offset shifts it vertically.
                rect.anchorMin=rect.anchorMax=new Vector2(1f,0f);
                rect.pivot=new Vector2(1f,1f);
                Image background=root.AddComponent<Image>();
                background.color=new Color(.12f,.22f,.23f,.68f);
                background.raycastTarget=false;
                // The four texts copy font, material and style from the AscentUI text and are
                // stacked top to bottom by Place.
                title=Text("CalnoLioObserverHeading",ui.text,25f,new Color(.95f,.72f,.32f));
                options=Text("CalnoLioObserverOptions",ui.text,21f,new Color(.96f,.92f,.78f));
                clock=Text("CalnoLioObserverClock",ui.text,20f,new Color(.70f,.79f,.75f));
                decisions=Text("CalnoLioObserverDecisions",ui.text,21f,new Color(.96f,.92f,.78f));
                lastContent=null;
            }
            root.SetActive(true);
            rect.anchoredPosition=new Vector2(0f,offset);
            string heading="ПРИЗРАКИ · ВЫБОР №"+report.Serial,
                choices=report.PerPair?"У пар отдельные варианты:":
                "1. "+report.Left+"\n2. "+report.Right,
                timer=report.Clock(now),
                rows=string.Join("\n\n",
                report.Rows.Select(row=>"Пара "+pair(row.Actor)+" · "+name(row.Actor)+"\n"+
                    (report.PerPair?"1. "+report.RowLeft(row)+"\n2. "+report.RowRight(row)+"\n":"")+
                    report.Decision(row,now,name)).ToArray());
            string content=heading+"\n"+choices+"\n"+timer+"\n"+rows;
            // Unchanged content skips measuring and placing the texts again.
            if(content==lastContent)return;
            // y is the running top offset: 14 of padding, then each block's height plus its gap,
            // then 14 more for the panel height; blocks 28, 28, 28 and 60 give 14+38+38+40+60 =
            // 190, so the panel is 204 tall.
            float y=14f;
            Place(title,heading,ref y,10f);
            Place(options,choices,ref y,10f);
            Place(clock,timer,ref y,12f);
            Place(decisions,rows,ref y,0f);
            rect.sizeDelta=new Vector2(440f,y+14f);
            lastContent=content;
        }

        TextMeshProUGUI Text(string name,TextMeshProUGUI source,float size,Color color)
        {
            GameObject go=new GameObject(name,typeof(RectTransform));
            go.transform.SetParent(root.transform,false);
            var text=go.AddComponent<TextMeshProUGUI>();
            text.font=source.font;
            text.fontSharedMaterial=source.fontSharedMaterial;
            text.fontStyle=source.fontStyle;
            text.fontSize=size;
            text.color=color;
            text.alignment=TextAlignmentOptions.TopLeft;
            // Rich text is off, so names containing tags are shown literally.
            text.richText=false;
            text.raycastTarget=false;
            text.textWrappingMode=TextWrappingModes.Normal;
            text.rectTransform.anchorMin=text.rectTransform.anchorMax=new Vector2(0f,1f);
            text.rectTransform.pivot=new Vector2(0f,1f);
            return text;
        }

        static void Place(TextMeshProUGUI text,string value,ref float y,float gap)
        {
            text.text=value;
            // Height is measured at the fixed 408 width (the 440 panel minus 16 on each side),
            // with a minimum of 28, so an empty block still takes one line.
            float height=Mathf.Max(28f,text.GetPreferredValues(value,408f,10000f).y);
            text.rectTransform.anchoredPosition=new Vector2(16f,-y);
            text.rectTransform.sizeDelta=new Vector2(408f,height);
            y+=height+gap;
        }

        /// <summary>
        /// Hide keeps the objects so the next Show can reuse them.
        /// </summary>
        internal void Hide(){if(root!=null)root.SetActive(false);}
        internal void Clear()
        {
            // Destroying root removes the child texts too, and resetting the fields makes the next
            // Show rebuild everything.
            if(root!=null)UnityEngine.Object.Destroy(root);
            root=null;rect=null;title=options=clock=decisions=null;lastContent=null;
        }
    }

    internal static class GhostRewardEquipRules
    {
        internal const float TimeoutSeconds=10f;
        internal const float RetrySeconds=.75f;

        /// <summary>
        /// Order matters: a matching slot and held item confirms even after the deadline; past
        /// until it times out; otherwise it equips only when the slot holds the expected item,
        /// nothing is held and the retry time has come. For example, with the slot matching and
        /// nothing held, now 3 against retry 3.75 still waits.
        /// </summary>
        internal static RewardEquipStep Decide(string expected,string slot,bool hasHeld,string held,
            float now,float until,float retry)
        {
            if(string.IsNullOrEmpty(expected))return RewardEquipStep.Wait;
            if(slot==expected&&hasHeld&&held==expected)return RewardEquipStep.Confirm;
            if(now>until)return RewardEquipStep.Timeout;
            return slot==expected&&!hasHeld&&now>=retry?RewardEquipStep.Equip:RewardEquipStep.Wait;
        }
    }

    internal sealed class GhostTargetRotation
    {
        /// <summary>
        /// Per ghost, index 0 is the last single target and index 1 is how many consecutive single
        /// successes hit it, capped at 2.
        /// </summary>
        readonly Dictionary<int,int[]> previous=new Dictionary<int,int[]>();
        int epoch=-1;

        internal void Sync(bool active,int nextEpoch)
        {
            // Inactivity or an epoch change wipes all history, so a streak never carries over into
            // another epoch.
            if(!active||epoch!=nextEpoch){previous.Clear();epoch=active?nextEpoch:-1;}
        }

        internal int Last(int ghost)
        {
            int[] state;return previous.TryGetValue(ghost,out state)?state[0]:0;
        }

        internal int Excluded(int ghost)
        {
            int[] state;
            // A target is excluded only after two consecutive single hits on it.
            return previous.TryGetValue(ghost,out state)&&state[1]>=2?state[0]:0;
        }

        internal bool Allowed(int ghost,int target,int count=1)
        {
            int[] state;
            // With positive ids, two-target picks pass; a single pick is refused only when it
            // repeats a target already hit twice in a row, so state {7,2} blocks 7 alone but not 7
            // with another target.
            return ghost>0&&target>0&&(count==1||count==2)&&(count==2||!previous.TryGetValue(ghost,out state)||state[0]!=target||state[1]<2);
        }

        internal void Record(int ghost,int first,int second,int count)
        {
            // Two-target successes are validated but leave the streak unchanged.
            if(ghost<=0||first<=0||(count!=1&&count!=2)||(count==2&&(second<=0||second==first)))throw new ArgumentException("Invalid successful Ghost targets.");
            if(count==1)
            {
                int[] state;
                // Hitting the same target again raises the streak up to 2, and a different target
                // restarts it at 1, so 5,5,5 gives 1,2,2 and a following 6 gives 1.
                int streak=previous.TryGetValue(ghost,out state)&&state[0]==first?
                    Math.Min(2,state[1]+1):1;
                previous[ghost]=new[]{first,streak};
            }
        }
    }

    internal sealed class GhostRoundDecision
    {
        internal int Actor,Target,Target2;
        /// <summary>
        /// Choice stays -1 until Decide sets 0 or 1, and non-null row labels replace the report's
        /// labels for that row.
        /// </summary>
        internal int Choice=-1;
        internal bool Active=true;
        internal string Left,Right;
    }

    internal sealed partial class GhostRoundReport
    {
        static readonly CultureInfo Culture=CultureInfo.InvariantCulture;
        internal int Host,Epoch,Serial;
        internal string Left,Right;
        internal double Until,Next;
        internal GhostRoundDecision[] Rows;

        internal static GhostRoundReport Start(int host,int epoch,int serial,string left,string right,
            double until,double next,int[] actors)
        {
            var report=new GhostRoundReport{
                Host=host,Epoch=epoch,Serial=serial,Left=left,Right=right,Until=until,Next=next,
                Rows=actors==null?null:actors.Select(a=>new GhostRoundDecision{Actor=a}).ToArray()};
            if(!report.Valid())throw new ArgumentException("Invalid observer round.");
            return report;
        }

        /// <summary>
        /// A row accepts a single decision, and only while active and undecided; target2 of 0 means
        /// one target, and any other target2 must differ from target.
        /// </summary>
        internal bool Decide(int actor,int choice,int target,int target2)
        {
            var row=Rows.FirstOrDefault(r=>r.Actor==actor);
            if(row==null||!row.Active||row.Choice!=-1||(choice!=0&&choice!=1)||target<=0||
                target2<0||target2==target)return false;
            row.Choice=choice;row.Target=target;row.Target2=target2;return true;
        }

        internal string Encode()
        {
            if(!Valid())throw new ArgumentException("Invalid observer round.");
            // The report is written as eight fields joined by '|'. Labels are Base64 of UTF-8, so
            // '|', ';' and ',' inside them cannot split fields. Each row has actor, choice,
            // target, target2 and active, plus both row labels when set, giving the 5 or 7 fields
            // that TryRead expects.
            return Host+"|"+Epoch+"|"+Serial+"|"+EncodeText(Left)+"|"+EncodeText(Right)+"|"+
                Until.ToString("R",Culture)+"|"+Next.ToString("R",Culture)+"|"+
                string.Join(";",Rows.Select(r=>r.Actor+","+r.Choice+","+r.Target+","+r.Target2+","+
                    (r.Active?"1":"0")+(r.Left==null?"":","+EncodeText(r.Left)+","+EncodeText(r.Right))).ToArray());
        }

        internal static bool TryRead(string wire,int host,int epoch,out GhostRoundReport report)
        {
            report=null;
            // Length, host and epoch are checked before any splitting, and the parsed host and
            // epoch must then match them.
            if(wire==null||wire.Length>16000||host<=0||epoch<0)return false;
            try
            {
                var p=wire.Split('|');if(p.Length!=8)return false;
                var result=new GhostRoundReport{Host=Number(p[0]),Epoch=Number(p[1]),Serial=Number(p[2]),
                    Left=DecodeText(p[3]),Right=DecodeText(p[4]),Until=double.Parse(p[5],
                    NumberStyles.Float,Culture),Next=double.Parse(p[6],NumberStyles.Float,Culture)};
                if(result.Host!=host||result.Epoch!=epoch)return false;
                var raw=p[7].Split(';');if(raw.Length>8)return false;
                result.Rows=raw.Select(x=>{var q=x.Split(',');
                    // The active flag must be exactly "0" or "1".
                    if((q.Length!=5&&q.Length!=7)||(q[4]!="0"&&q[4]!="1"))throw new ArgumentException("Invalid observer row.");
                    return new GhostRoundDecision{Actor=Number(q[0]),
                        Choice=int.Parse(q[1],NumberStyles.AllowLeadingSign,Culture),Target=Number(q[2]),
                        Target2=Number(q[3]),Active=q[4]=="1",
                        Left=q.Length==7?DecodeText(q[5]):null,Right=q.Length==7?DecodeText(q[6]):null};
                }).ToArray();
                if(!result.Valid())return false;report=result;return true;
            }catch(ArgumentException){return false;}catch(FormatException){return false;}
            catch(OverflowException){return false;}
        }

        internal static bool Observer(ScenarioState state,int actor)
        {
            // Observers are actors in an armed Ghost round who are not participants, plus
            // participants the state marks as Ghost observers.
            return state!=null&&actor>0&&state.Armed&&state.Mode==Mode.Ghost&&
                (!state.IsParticipant(actor)||state.IsGhostObserver(actor));
        }

        internal string Clock(double now)
        {
            if(!Finite(now))return "";
            bool active=now<Until;
            // Counts down to Until while decisions are open and to Next afterwards; the remaining
            // time is clamped to 0..86400 and rounded up, so 61.2 s left shows 1:02.
            int seconds=(int)Math.Ceiling(Math.Max(0,Math.Min(86400,(active?Until:Next)-now)));
            return active?"На решение: "+seconds+" с":"Следующий выбор: "+seconds/60+":"+
                (seconds%60).ToString("00");
        }

        internal string Decision(GhostRoundDecision row,double now,Func<int,string> name)
        {
            // A made choice shows its label and its targets, with a note when the pair has dropped
            // out; an undecided active row reads differently before and after Until.
            if(row.Choice>=0)return (row.Choice==0?RowLeft(row):RowRight(row))+" → "+name(row.Target)+
                (row.Target2>0?", "+name(row.Target2):"")+(row.Active?"":" · пара выбыла");
            return row.Active?(now<Until?"Выбирает…":"Не выбрал"):"Пара выбыла";
        }

        internal string RowLeft(GhostRoundDecision row){return row.Left??Left;}
        internal string RowRight(GhostRoundDecision row){return row.Right??Right;}
        /// <summary>
        /// True when any row's effective labels differ from the report's, which makes the HUD list
        /// options per pair.
        /// </summary>
        internal bool PerPair{get{return Rows.Any(r=>RowLeft(r)!=Left||RowRight(r)!=Right);}}

        bool Valid()
        {
            // Requires Next ≥ Until and 1 to 8 rows with distinct positive actors. Row labels must
            // be both set or both absent. A decided row needs a positive target that differs from
            // target2, and an undecided row needs both targets at 0.
            return Host>0&&Epoch>=0&&Serial>0&&Label(Left)&&Label(Right)&&Finite(Until)&&
                Finite(Next)&&Until>=0&&Next>=Until&&Rows!=null&&Rows.Length>0&&Rows.Length<=8&&
                Rows.All(r=>r!=null&&r.Actor>0&&r.Choice>=-1&&r.Choice<=1&&r.Target>=0&&r.Target2>=0&&
                (r.Left==null&&r.Right==null||Label(r.Left)&&Label(r.Right))&&
                (r.Choice!=-1?r.Target>0&&r.Target!=r.Target2:r.Target==0&&r.Target2==0))&&
                Rows.Select(r=>r.Actor).Distinct().Count()==Rows.Length;
        }

        static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
        /// <summary>
        /// Same limits as an action label: filled, up to 120 characters, no control characters.
        /// </summary>
        static bool Label(string value){return !string.IsNullOrWhiteSpace(value)&&value.Length<=120&&!value.Any(char.IsControl);}
        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators, so only plain digits parse.
        /// </summary>
        static int Number(string value){return int.Parse(value,NumberStyles.None,Culture);}
        static string EncodeText(string value){return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));}
        static string DecodeText(string value)
        {
            // The throwing UTF8Encoding makes invalid byte sequences fail instead of turning into
            // replacement characters.
            return new UTF8Encoding(false,true).GetString(Convert.FromBase64String(value));
        }
    }
}
