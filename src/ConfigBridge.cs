/*
 * Exposes the server targeting rules and the personal Eclipse display options as BepInEx config
 * entries, and routes edits back into LiveSettings in batches. Each Bind records a push that
 * copies the live value into its entry, plus a change handler that queues a setter keyed by
 * section and key. Update, called repeatedly, waits for edits to settle, replays the queued
 * setters into JSON copies of the live rules and options, validates both drafts, and commits them.
 * It then pushes live values back, so rejected edits are reverted in the UI. Update does nothing
 * until Initialize has run.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLootCustomEffects;

internal static class ConfigBridge
{
   private static ConfigFile config;
   private static readonly Dictionary<string,Action> pending=new Dictionary<string,Action>();
   private static readonly List<Action> refresh=new List<Action>();
   private static readonly List<ConfigurationManagerAttributes> ruleTags=new List<ConfigurationManagerAttributes>();
   /// <summary>
   /// pushing marks writes the code makes itself so SettingChanged ignores them; next throttles
   /// Update to one pass every half second; lastEdit holds the time of the latest user edit for the
   /// one-second settle delay.
   /// </summary>
   private static bool pushing; private static float next, lastEdit;
   /// <summary>
   /// The drafts exist only while collecting is true inside Update; Rule and Display copy the live
   /// settings into them on first use.
   /// </summary>
   private static bool collecting; private static TargetRules draftRules; private static RuntimeOptions draftDisplay;
   internal static bool Diagnostics => LiveSettings.Current.Diagnostics;
   /// <summary>
   /// Deep copy through a JSON round trip, so edits to a draft never touch the live object until it
   /// is committed.
   /// </summary>
   private static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

   internal static void Initialize(ConfigFile file)
   {
      // With SaveOnConfigSet off, the pushes that every Update pass makes into each entry do not
      // write the file on every set.
      config=file; config.SaveOnConfigSet=false;
      Bind("01. 서버 몬스터 분류","기본 보스 판정 사용",true,true,()=>LiveSettings.Rules.UseGameBossFlag,v=>Rule(r=>r.UseGameBossFlag=v),
         "게임의 보스 플래그를 사용합니다. 제외 목록이 추가 목록보다 우선합니다.");
      Bind("01. 서버 몬스터 분류","보스 추가 목록","",true,()=>Join(LiveSettings.Rules.AdditionalBosses),v=>Rule(r=>r.AdditionalBosses=Split(v)),
         "보스로 취급할 정확한 프리팹 ID. 쉼표로 구분합니다. 번역된 이름은 사용하지 마세요.");
      Bind("01. 서버 몬스터 분류","보스 제외 목록","",true,()=>Join(LiveSettings.Rules.ExcludedBosses),v=>Rule(r=>r.ExcludedBosses=Split(v)),
         "보스에서 제외할 프리팹 ID. 해당 바이옴에 등록되어 있고 적대적이면 마이너 킬러 대상입니다.");
      var names=new[]{"초원","검은숲","늪","산","평원","안개 지대","잿가루 지대","심층 북부","바다"};
      // The Korean labels in names pair with TargetRules.BiomeNames by position, so both arrays
      // must stay in the same order.
      for(int index=0;index<TargetRules.BiomeNames.Length;index++)
      {
         // biome is declared inside the loop body, so each getter and setter lambda captures its
         // own biome rather than a shared loop variable.
         var biome=TargetRules.BiomeNames[index];
         Bind("02. 서버 바이옴 소속",names[index],"",true,()=>Join(LiveSettings.Rules.Biomes[biome]),v=>Rule(r=>r.Biomes[biome]=Split(v)),
            "쉼표로 구분한 프리팹 ID. 전투 장소와 무관하게 이 바이옴 소속으로 판정합니다. 한 몬스터는 한 바이옴만 허용합니다. 빈 목록은 해당 효과의 새 추첨을 비활성화합니다.");
      }
      Bind("03. 개인 이클립스 표시","피해 표시",true,false,()=>LiveSettings.Current.Eclipse.ShowDamageText,v=>Display(o=>o.Eclipse.ShowDamageText=v),"나에게 보이는 이클립스 피해 텍스트 표시 여부입니다.");
      Bind("03. 개인 이클립스 표시","색상","#C77DFF",false,()=>LiveSettings.Current.Eclipse.DamageTextColor,v=>Display(o=>o.Eclipse.DamageTextColor=v),"#RRGGBB 형식. 예: #C77DFF, #00FF00.");
      Bind("03. 개인 이클립스 표시","표시 문구","HP -{damage}",false,()=>LiveSettings.Current.Eclipse.DamageTextFormat,v=>Display(o=>o.Eclipse.DamageTextFormat=v),"{damage}를 반드시 포함하세요. 색상 태그 없이 일반 텍스트를 입력합니다.");
      Bind("03. 개인 이클립스 표시","소수 자릿수",1,false,()=>LiveSettings.Current.Eclipse.DamageTextDecimals,v=>Display(o=>o.Eclipse.DamageTextDecimals=v),"0~3자리", new AcceptableValueRange<int>(0,3));
      Bind("03. 개인 이클립스 표시","세로 위치",0.8,false,()=>LiveSettings.Current.Eclipse.TextVerticalOffset,v=>Display(o=>o.Eclipse.TextVerticalOffset=v),"적의 중심에서 위아래 이동", new AcceptableValueRange<double>(-10,10));
      Bind("03. 개인 이클립스 표시","가로 위치",0.65,false,()=>LiveSettings.Current.Eclipse.TextHorizontalOffset,v=>Display(o=>o.Eclipse.TextHorizontalOffset=v),"표시의 좌우 이동", new AcceptableValueRange<double>(-10,10));
      Bind("04. 진단","몬스터 분류 로그",false,false,()=>LiveSettings.Current.Diagnostics,v=>Display(o=>o.Diagnostics=v),"공격한 몬스터의 프리팹 ID와 분류를 BepInEx/LogOutput.log에 기록합니다. 같은 분류는 한 번만 기록됩니다.");
      // The first pass runs at once, so rule entries get their read-only state and live values
      // right after binding.
      Update();
   }

   private static string Join(string[] x) => string.Join(", ", x);
   /// <summary>
   /// Splits on commas, semicolons and line breaks, trims, and drops blanks: " Troll; ,Draugr\n"
   /// gives ["Troll","Draugr"]. Null gives an empty array.
   /// </summary>
   private static string[] Split(string x) => (x??"").Split(new[]{',',';','\n','\r'},StringSplitOptions.RemoveEmptyEntries).Select(v=>v.Trim()).Where(v=>v.Length>0).ToArray();
   /// <summary>
   /// Callable only while Update replays queued edits; the first rule edit of a batch copies the
   /// live rules, and later edits in the batch stack onto that same draft.
   /// </summary>
   private static void Rule(Action<TargetRules> edit) { if(!collecting) throw new InvalidOperationException("Edit outside transaction"); draftRules??=Copy(LiveSettings.Rules); edit(draftRules); }
   private static void Display(Action<RuntimeOptions> edit) { if(!collecting) throw new InvalidOperationException("Edit outside transaction"); draftDisplay??=Copy(LiveSettings.Current); edit(draftDisplay); }

   private static void Bind<T>(string section,string key,T initial,bool server,Func<T> get,Action<T> set,string description,AcceptableValueBase range=null)
   {
      // Server rule entries start read-only when this client may not edit rules; their attribute
      // objects are kept so Update can flip ReadOnly later.
      var attributes=new ConfigurationManagerAttributes { ReadOnly=server && !LiveSettings.CanEditRules, Order=0 };
      if(server) ruleTags.Add(attributes);
      var entry=config.Bind(section,key,initial,new ConfigDescription(description,range,attributes));
      // pushing brackets the write so the SettingChanged handler below does not queue the code's
      // own value as a user edit; finally clears it even if get throws.
      Action push=()=>{ pushing=true; try { entry.Value=get(); } finally { pushing=false; } };
      refresh.Add(push); push();
      // Only the latest value per section/key survives in pending, and each edit moves the settle
      // deadline forward by resetting lastEdit.
      entry.SettingChanged += (_,__)=>{ if(pushing) return; var value=entry.Value; pending[section+"/"+key]=()=>set(value); lastEdit=UnityEngine.Time.realtimeSinceStartup; };
   }

   internal static void Update()
   {
      if(config==null || UnityEngine.Time.realtimeSinceStartup<next) return;
      next=UnityEngine.Time.realtimeSinceStartup+.5f;
      // Apply grants/revocations immediately; rapid text edits wait 1 s and commit as one
      // validated operation. Cancelling between keys cannot leave a half-applied rule set.
      foreach(var attributes in ruleTags) attributes.ReadOnly=!LiveSettings.CanEditRules;
      if(pending.Count>0)
      {
         // Edits wait until a full second has passed since the last one, so a burst of keystrokes
         // commits as one batch; the refresh below is skipped meanwhile, leaving the typed values
         // visible.
         if(UnityEngine.Time.realtimeSinceStartup-lastEdit<1) return;
         try
         {
            collecting=true; draftRules=null; draftDisplay=null;
            foreach(var edit in pending.Values) edit();
            // Both drafts are validated before either is committed, so a failure in the display
            // draft also keeps the rule changes from applying.
            draftRules?.Validate(); draftDisplay?.Validate();
            if(draftRules!=null) LiveSettings.EditRules(draftRules);
            if(draftDisplay!=null) LiveSettings.EditDisplay(draftDisplay);
         }
         catch(Exception exception) { Plugin.Log.LogWarning("Configuration changes rejected: "+exception.Message); }
         finally { collecting=false; pending.Clear(); draftRules=null; draftDisplay=null; }
      }
      // Writes the live values back into every entry, reverting rejected edits and showing any
      // live change not made through these entries.
      foreach(var push in refresh) push();
   }
}
