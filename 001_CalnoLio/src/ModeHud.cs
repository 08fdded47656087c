/*
 * Supports a paired egg-carrying mode. ModeHud hangs a caption, a status line and an egg-hold
 * countdown panel off an existing AscentUI text, and exposes TaskOffset, a vertical offset that
 * clears whatever it has drawn. PairEggCheckpoints keeps one saved position per pair, and
 * PairIdentity maps a pair index to a colour and a name. PetrifyRules and PetrifyReplay filter
 * eight-element messages by sender, room, scene, ids and age, and let each id through once.
 * PatchBinding and PinnedDependencies throw at startup when no Harmony patch installs or an
 * assembly's SHA-256 differs from the expected value.
 */
using System; using System.Collections.Generic; using System.IO; using System.Reflection;
using UnityEngine; using UnityEngine.UI; using TMPro;
namespace CalnoLio {
/// <summary>
/// Builds all UI lazily from the first AscentUI text it finds; Clear destroys everything it built
/// and forgets that text.
/// </summary>
internal sealed class ModeHud { TextMeshProUGUI caption, detail, countdown, warning, original; GameObject timerRoot; RectTransform barFill; Image bar;
 /// <summary>
 /// TaskOffset is reset to -12 on every call and keeps that value whenever mode is null or empty.
 /// </summary>
 internal float TaskOffset { get; private set; } internal void Update(string mode, string status, float? remaining) { TaskOffset=-12f;
 // Builds the texts only when a mode first becomes non-empty, after clearing leftovers. If no
 // AscentUI text exists yet, it returns and tries again next call. The anchor is the original
 // text's bottom-right and the pivot is the top-right, so both texts hang just below it.
 if(caption==null && !string.IsNullOrEmpty(mode)) { Clear(); var ui=UnityEngine.Object.FindFirstObjectByType<AscentUI>(); if(ui==null || ui.text==null) return; original=ui.text; caption=CreateText("CalnoLioModeCaption", original.transform, TextAlignmentOptions.TopRight); detail=CreateText("CalnoLioModeDetail", original.transform, TextAlignmentOptions.TopRight); Place(caption.rectTransform,new Vector2(1,0),new Vector2(1,1),new Vector2(0,-6),new Vector2(440,56)); Place(detail.rectTransform,new Vector2(1,0),new Vector2(1,1),new Vector2(0,-62),new Vector2(440,250)); }
 // The original size is scaled by 1.2 and clamped: 30 gives 36, 20 gives 24 which is raised to 30,
 // and 40 gives 48 which is lowered to 42.
 if(caption==null)return; bool active=!string.IsNullOrEmpty(mode); float fontSize=Mathf.Clamp(original.fontSize*1.2f,30,42); caption.fontSize=fontSize; caption.text=GameplayHudText.ModeCaption(mode); caption.gameObject.SetActive(active);
 // With a font size of 36, the caption is 48.6 tall, the detail sits at -54.6 and uses size 24.48.
 float captionHeight=fontSize*1.35f; caption.rectTransform.sizeDelta=new Vector2(440,captionHeight); detail.rectTransform.anchoredPosition=new Vector2(0,-6-captionHeight); detail.fontSize=fontSize*.68f; detail.text=status ?? ""; detail.gameObject.SetActive(active&&!string.IsNullOrEmpty(status));
 // The offset stacks a 22 margin, the caption height and the status height measured at width 440.
 // With a 48.6 caption and no status it is -70.6. The timer is hidden whenever the mode is
 // inactive.
 if(active)TaskOffset=-22-captionHeight-(string.IsNullOrEmpty(status)?0:detail.GetPreferredValues(status,440,1000).y); UpdateEggTimer(active?remaining:null); }
 /// <summary>
 /// Copies font, material, style and colour from the original so the new text matches it. With
 /// raycastTarget off, clicks pass through.
 /// </summary>
 TextMeshProUGUI CreateText(string name,Transform parent,TextAlignmentOptions alignment){GameObject g=new GameObject(name,typeof(RectTransform));g.transform.SetParent(parent,false);TextMeshProUGUI t=g.AddComponent<TextMeshProUGUI>();t.font=original.font;t.fontSharedMaterial=original.fontSharedMaterial;t.fontStyle=original.fontStyle;t.color=original.color;t.alignment=alignment;t.raycastTarget=false;t.textWrappingMode=TextWrappingModes.NoWrap;return t;}
 /// <summary>
 /// Because both anchors are one point, sizeDelta is the absolute size.
 /// </summary>
 static void Place(RectTransform rect,Vector2 anchor,Vector2 pivot,Vector2 position,Vector2 size){rect.anchorMin=rect.anchorMax=anchor;rect.pivot=pivot;rect.anchoredPosition=position;rect.sizeDelta=size;}
 Image CreateImage(string name,Transform parent,Color color){GameObject g=new GameObject(name,typeof(RectTransform));g.transform.SetParent(parent,false);Image i=g.AddComponent<Image>();i.color=color;i.raycastTarget=false;return i;}
 /// <summary>
 /// A null value only hides the panel, so it can be shown again without being rebuilt.
 /// </summary>
 void UpdateEggTimer(float? remaining){if(remaining==null){if(timerRoot!=null)timerRoot.SetActive(false);return;}
  // Builds the panel once on the original text's canvas, 160 units above the bottom centre. The
  // fill has zero offsets, so its anchors alone set its width within the track.
  if(timerRoot==null){var canvas=original.GetComponentInParent<Canvas>();if(canvas==null)return;var panel=CreateImage("CalnoLioEggTimer",canvas.transform,new Color(.025f,.02f,.015f,.55f));timerRoot=panel.gameObject;Place(panel.rectTransform,new Vector2(.5f,0),new Vector2(.5f,0),new Vector2(0,160),new Vector2(460,104));countdown=CreateText("CalnoLioEggCountdown",timerRoot.transform,TextAlignmentOptions.Center);Place(countdown.rectTransform,new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-8),new Vector2(436,48));countdown.fontSize=34;warning=CreateText("CalnoLioEggWarning",timerRoot.transform,TextAlignmentOptions.Center);Place(warning.rectTransform,new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-56),new Vector2(436,28));warning.fontSize=21;var track=CreateImage("CalnoLioEggTrack",timerRoot.transform,new Color(.05f,.045f,.035f,.9f));Place(track.rectTransform,new Vector2(.5f,0),new Vector2(.5f,0),new Vector2(0,10),new Vector2(424,8));bar=CreateImage("CalnoLioEggTimeLeft",track.transform,Color.white);barFill=bar.rectTransform;barFill.pivot=Vector2.zero;barFill.offsetMin=barFill.offsetMax=Vector2.zero;}
  // Urgency 0 keeps the original text colour for the labels but the blue colour for the bar. The
  // fill's right anchor is seconds divided by EggHoldSeconds, so half the hold time left fills
  // half the track.
  float seconds=GameplayHudText.EggSeconds(remaining.Value);int level=GameplayHudText.EggUrgency(seconds);Color normal=new Color(.35f,.83f,1),alert=new Color(1,.76f,.2f),critical=new Color(1,.3f,.22f);Color color=level==2?critical:level==1?alert:normal;countdown.text=GameplayHudText.EggCountdown(seconds);countdown.color=level==0?original.color:color;warning.text=level==0?"Передавайте яйцо напарнику":"Передайте яйцо!";warning.color=level==0?original.color:color;bar.color=color;barFill.anchorMin=Vector2.zero;barFill.anchorMax=new Vector2(seconds/GameplayHudText.EggHoldSeconds,1);barFill.offsetMin=barFill.offsetMax=Vector2.zero;timerRoot.SetActive(true);}
 /// <summary>
 /// Countdown, warning and bar are children of timerRoot, so destroying it removes them. Nulling
 /// original forces a full rebuild on the next active Update.
 /// </summary>
 internal void Clear() { if(caption!=null)UnityEngine.Object.Destroy(caption.gameObject); if(detail!=null)UnityEngine.Object.Destroy(detail.gameObject); if(timerRoot!=null)UnityEngine.Object.Destroy(timerRoot); caption=detail=countdown=warning=original=null; timerRoot=null; barFill=null; bar=null; }
}
/// <summary>
/// Takes distance as a caller-supplied squared function and compares it with 40² = 1600, so no
/// square root is needed.
/// </summary>
internal sealed class PairEggCheckpoints<TPosition>{internal const float DistanceMetres=40f;readonly Func<TPosition,TPosition,float> distanceSquared;readonly Dictionary<int,TPosition> positions=new Dictionary<int,TPosition>();internal PairEggCheckpoints(Func<TPosition,TPosition,float> distanceSquared){this.distanceSquared=distanceSquared;}
 /// <summary>
 /// A pair's first save on safe ground always succeeds. After that, a position whose squared
 /// distance from the stored one is 1500 is rejected and one at 1600 replaces it.
 /// </summary>
 internal bool TrySave(int pair,TPosition position,bool safeGround){if(!safeGround||(positions.TryGetValue(pair,out var old)&&distanceSquared(position,old)<DistanceMetres*DistanceMetres))return false;positions[pair]=position;return true;}
 internal bool TryGetValue(int pair,out TPosition position){return positions.TryGetValue(pair,out position);}internal void Clear(){positions.Clear();}}
public static class PairIdentity {
 /// <summary>
 /// Palette and Names are parallel and equal in length, and Index uses Palette.Length for both.
 /// </summary>
 static readonly int[] Palette = { 0x4dbbff, 0xffaa44, 0xca82ff, 0x55d9a3, 0xff748d, 0xffe478, 0x65e5e2, 0xbbd278 };
 static readonly string[] Names = { "синяя", "оранжевая", "фиолетовая", "зелёная", "розовая", "жёлтая", "бирюзовая", "салатовая" };
 public static int ColorRgb(int index) { return Palette[Index(index)]; }
 public static string ColorName(int index) { return Names[Index(index)]; }
 /// <summary>
 /// Wraps any integer into range, negatives included: -1 gives 7 and 10 gives 2.
 /// </summary>
 static int Index(int value) { return ((value % Palette.Length) + Palette.Length) % Palette.Length; }
}
/// <summary>
/// Apply throws when Patch returns null or an empty list, so a class that patches nothing stops
/// startup.
/// </summary>
internal static class PatchBinding { internal static HarmonyLib.PatchClassProcessor Create(HarmonyLib.Harmony owner,Type container){return owner.CreateClassProcessor(container,true);} internal static void Apply(HarmonyLib.Harmony owner,Type container){var patched=Create(owner,container).Patch();if(patched==null||patched.Count==0)throw new InvalidOperationException("No runtime patches installed for "+container.FullName);} }
/// <summary>
/// Only the host's messages are accepted outside loading. Slots 0 and 1 are not inspected. Slot 2
/// must be a 32-digit GUID without hyphens. Age is now minus slot 7: at now 100 a stamp of 95
/// passes, 91 fails, and stamps up to 0.5 ahead are tolerated.
/// </summary>
internal static class PetrifyRules{internal const double Timeout=8.0;internal static bool Accept(object[] p,int sender,int host,int actor,int view,string room,string scene,double now,bool loading){if(loading||host<=0||sender!=host||actor<=0||view<=0||string.IsNullOrEmpty(room)||string.IsNullOrEmpty(scene)||p==null||p.Length!=8||!(p[2] is string)||!(p[3] is string)||!(p[4] is string)||!(p[5] is int)||!(p[6] is int)||!(p[7] is double))return false;double age=now-(double)p[7];return((string)p[2]).Length==32&&Guid.TryParseExact((string)p[2],"N",out _)&&(string)p[3]==room&&(string)p[4]==scene&&(int)p[5]==actor&&(int)p[6]==view&&!double.IsNaN(age)&&!double.IsInfinity(age)&&age>=-.5&&age<=Timeout;}}
/// <summary>
/// Remembers only the latest 128 ids; the 129th evicts the oldest, which could then pass First
/// again.
/// </summary>
internal sealed class PetrifyReplay{readonly System.Collections.Generic.HashSet<string> seen=new System.Collections.Generic.HashSet<string>();readonly System.Collections.Generic.Queue<string> order=new System.Collections.Generic.Queue<string>();internal bool First(string id){if(!seen.Add(id))return false;order.Enqueue(id);if(order.Count>128)seen.Remove(order.Dequeue());return true;}internal void Clear(){seen.Clear();order.Clear();}}
internal static class PinnedDependencies {
 internal static void Verify(Assembly assembly, string expected) {
  // Hashes the file at assembly.Location and compares dashless hex case-insensitively. A mismatch
  // throws with the actual hash in the message.
  using(var stream=File.OpenRead(assembly.Location))using(var hash=System.Security.Cryptography.SHA256.Create()) { var actual=BitConverter.ToString(hash.ComputeHash(stream)).Replace("-",""); if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsupported dependency build: "+assembly.GetName().Name+". Restore the pinned CalnoLio profile; do not update automatically. SHA256="+actual); }
 }
}
}
